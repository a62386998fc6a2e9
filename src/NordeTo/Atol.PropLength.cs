using System;

namespace NordeTo
{
	public partial class Atol
		: KkmDriverBase
	{
		/// <summary>
		/// Returns the byte size allowed for a receipt attribute, or -1 when its type or tag is not
		/// listed. It matches Prop on its runtime type, so a boxed long, float or uint gets -1.
		/// </summary>
		public int MaxLenghtProp(int Teg, ref object Prop)
		{
			int lenght = -1;

			if ((Prop is string))
			{
				switch (Teg)
				{
					// Tags missing from this list keep -1 even though the value is a string.
					case 1005: lenght = 256; break;	//var	1005//ИНН покупателя
					case 1008: lenght = 64; break;	//var	1008//Телефон покупателя
					case 1009: lenght = 255; break;	//var	1009//Адрес электронной почты покупателя
					case 1016: lenght = 12; break;	//var	1016//ИНН оператора перевода
					case 1026: lenght = 64; break;	//var	1026//Наименование оператора перевода
					case 1036: lenght = 12; break;	//var	1036//ИНН оператора платежного агента
					case 1044: lenght = 24; break;	//var	1044//Наименование операции "банковский платежный агент"
					case 1045: lenght = 24; break;	//var	1045//Наименование "банковского платежного агента"
					case 1046: lenght = 255; break;	//var	1046//Наименование "оператора по приему платежей"
					case 1060: lenght = 255; break;	//var	1060//URL's для проверки чека на сайте ФНС
					case 1162: lenght = 32; break;	//var	1162//Код товара
					case 1073: lenght = 19; break;	//var	1073//Телефон "банковского платежного агента"
					case 1074: lenght = 19; break;	//var	1074//Телефон "платежного агента"
					case 1075: lenght = 19; break;	//var	1075//Телефон оператора по переводу
					case 1082: lenght = 19; break;	//var	1082//Телефон "оператора по приему платежей"
					case 1083: lenght = 19; break;	//var	1083//Телефон поставщика
					case 1117: lenght = 64; break;	//var	1117//Адрес электронной почты отправителя
					case 1119: lenght = 19; break;	//var	1119//Телефон  оператора перевода
					case 1171: lenght = 19; break;	//var	1171//Телефон поставщика
					case 1177: lenght = 255; break;	//var	1177//Наименование получателя платежа
					case 1179: lenght = 32; break;	//var	1179//Отраслевой реквизит чека
					case 1187: lenght = 255; break;	//var	1187//Место расчетов
					case 1197: lenght = 16; break;	//var	1197//Единица измерения количества товара, используемые в ККТ
					case 1203: lenght = 12; break;	//var	1203//ИНН пользователя
					case 1225: lenght = 256; break;	//var	1225//Наименование поставщика
					case 1226: lenght = 12; break;	//var	1226//ИНН поставщика

					default: break;
				}
			}
			else if ((Prop is int))
				lenght = 4;
			else if ((Prop is short))
				lenght = 2;
			else if ((Prop is long))
				lenght = 8;
			else if ((Prop is double)|| (Prop is decimal))
			{
				lenght = 8;
				// Money is turned into a whole count of hundredths by scaling by 100 and
				// truncating toward zero, so 12.345 becomes 1234 and -0.019 becomes -1. Prop is
				// replaced by this long through ref, so the caller sees a long after the call, not
				// the original double or decimal.
				Prop = (long)(Convert.ToDecimal(Prop) * 100);
			}
			else if ((Prop is byte))
				lenght = 1;

			return lenght;
		}




	}
}
