/*
 * Drives an ATOL-protocol fiscal register for shift, report and cash operations, and holds the
 * framing bytes, model codes, passwords and connection state that the partial class shares.
 * LoadParamets builds the settings description from a gallery XML with the local serial ports
 * filled in, and WriteParametsToUnits copies the chosen values onto Connection and the password
 * fields. Every operation follows one order: clear Error, open the port, initialise on first use,
 * switch mode with EnterMode, send RunCommand, check the reply with IsCommandBad and return early
 * when it reports failure. The port is closed only by a call that opened it, and Status is set to
 * Ok last. Device initialisation and check registration are handed to a handler built from an
 * embedded resource stream.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.IO;

namespace NordeTo
{
	public partial class Atol : KkmDriverBase
	{

		#region Protocol

		/// <summary>
		/// By the escape rules below, STX and ESC bytes inside a packet go out as two-byte ESC
		/// sequences, so a bare 0xFE on the line can only mark a packet start.
		/// </summary>
		public const byte Upr_STX = 0xFE; // Начало пакета. Однобайтное слово 0xFE
		public const byte Upr_ESC = 0xFD; // Символ-начало замены. Однобайтное слово 0xFD
		public const byte Upr_TSTX = 0xEE; // Начало замены Upr_STX двухбайтное слово 0xFD 0xEE
		public const byte Upr_TESC = 0xED; // Начало замены Upr_ESC двухбайтное слово 0xFD 0xED

		public const byte E_Overflow = 0xB1; // Переполнение порта UPR
		public const byte E_AlreadyExists = 0xB2; // Встретился открывающий тэг
		public const byte E_NotFound = 0xB3; // Не найден закрывающий тэг
		public const byte E_IllegalValue = 0xB4; // Недопустимое значение

		public const byte St_Pending = 0xA1; // Инициализация
		public const byte St_InProgress = 0xA2; // Принято
		public const byte St_Result = 0xA3; // Выполнено
		public const byte St_Error = 0xA4; // Ошибка
		public const byte St_Stopped = 0xA5; // Отменено
		public const byte St_AsyncResult = 0xA6; // Выполнено - асинхронная команда
		public const byte St_AsyncError = 0xA7; // Ошибка - асинхронная команда
		public const byte St_Waiting = 0xA8; // Ожидает

		public const byte Cb_Add = 0xC1; // Добавить или обновить команду
		public const byte Cb_Ack = 0xC2; // Оповещение
		public const byte Cb_Req = 0xC3; // Запрос состояния команды
		public const byte Cb_Abort = 0xC4; // Отмена команды
		public const byte Cb_AckAdd = 0xC5; // Подтверждение о добавлении или обновлении команды

		#endregion

		#region Константы
		public const byte Dvc_Триум_Ф = 0x0D;
		public const byte Dvc_ФЕЛИКС_Р_Ф = 0x0E;
		public const byte Dvc_ФЕЛИКС_02К = 0x0F;
		public const byte Dvc_Меркурий_140Ф_АТОЛ = 0x10;
		public const byte Dvc_ТОРНАДО = 0x14;
		public const byte Dvc_Меркурий_MS_K = 0x17;
		public const byte Dvc_ФЕЛИКС_Р_К = 0x18;
		public const byte Dvc_ФЕЛИКС_3СК = 0x1B;
		public const byte Dvc_FPrint_02K = 0x1E;
		public const byte Dvc_FPrint_03K = 0x1F;
		public const byte Dvc_FPrint_88K = 0x20;
		public const byte Dvc_BIXOLON_01 = 0x21;
		public const byte Dvc_FPrint_5200K = 0x23;
		public const byte Dvc_PayVKP_80K = 0x29;
		public const byte Dvc_PayPPU_700K = 0x2D;
		public const byte Dvc_PayCTS_2000K = 0x2E;
		public const byte Dvc_FPrint_55K = 0x2F;
		public const byte Dvc_FPrint_11ПТК = 0x33;
		public const byte Dvc_FPrint_22K = 0x34;
		public const byte Dvc_FPrint_77ПТК = 0x35;

		#endregion

		/// <summary>
		/// Defaults used until WriteParametsToUnits replaces them with trimmed values from the
		/// settings.
		/// </summary>
		public string AccessPassword = "0";
		public string OperatorPasswor = "30";

		private byte frameCounter;
		private byte lastErrorByte;
		private bool IsOfdSupported;
		private bool IsReplyPending;
		private int lineCounter;
		private int retryCount;

		public enProtocol Protocol;
		public int MaxPrintingWidth; //Максимальное количество символов которое можно распечатать в одной строке
		bool isCheckOpen;

		/// <summary>
		/// Code page 866 is the DOS Cyrillic page, used for text exchanged with the device.
		/// </summary>
		private System.Text.Encoding encoding = System.Text.Encoding.GetEncoding(866);

		public SortedList<int, byte> Nalogs = new SortedList<int, byte>();

		private DateTime lastCommandTime;

		Byte lastCommand;

		public Atol(Global.DeviceSettings SettDr, int NumUnit) : base(SettDr, NumUnit)
		{
			// Set in the constructor, so it is already in place before LoadParamets or any command
			// runs.
			Kkm.IsKKT = true;
		}

		public override void LoadParamets()
		{
			this.UnitVersion = Global.Verson;
			UnitName = SettDr.TypeDevice.Protocol;
			UnitDescription = "Модели: " + SettDr.TypeDevice.SupportModels;
			UnitEquipmentType = "CashRegisters";
			UnitInterfaceRevision = 1006;

			UnitIntegrationLibrary = false;
			UnitMainDriverInstalled = true;

			UnitDownloadURL = Global.ClientUrl;

			// The gallery file name is fixed, and only the KktUmka device type switches it to the
			// KKT variant below.
			string GalleryFile = Global.UrlSite + @"/xml/GalleryUnit/DevAtol.xml";
			if (SettDr.TypeDevice.UnitDevice == NordeTo.TypeDevice.enUnitDevice.KktUmka)
			{
				GalleryFile = GalleryFile.Replace("DevAtol.xml", "DevAtolKkt.xml");
			}

			string[] PortNames = System.IO.Ports.SerialPort.GetPortNames();
			string StrPortNames = string.Empty;
			foreach (string NamePort in PortNames)
			{
				// Each port becomes one item element, for example COM3 gives <Item
				// IntVal="COM3">COM3</Item>, and the items are joined with trailing spaces.
				StrPortNames += "<Item IntVal=" + '"' + NamePort + '"' + ">" + NamePort + "</Item> ";
			}

			// The port list is spliced into the raw XML text by replacing the NamesPort
			// placeholder before the text is parsed, so the placeholder must appear verbatim in
			// the gallery file.
			GalleryFile = System.IO.File.ReadAllText(GalleryFile).Replace("NamesPort", StrPortNames);

			LoadParametsFromXML(GalleryFile);
			//Дополнительные параметры
			LoadAdditionalActionsFromXML(string.Empty);
		}

		public override void WriteParametsToUnits()
		{
			// The base runs first, so keys handled in this loop are applied after it.
			base.WriteParametsToUnits();
			foreach (KeyValuePair<string, dynamic> Pair in this.UnitParamets)
			{
				switch (Pair.Key)
				{
					case "PortInterface":
						// Only "TCP/IP" selects Ethernet; "USB" and any unrecognised value both
						// fall back to Serial.
						if (Pair.Value == "USB")
							Connection.Mode = ConnectionParams.ConnectionState.Serial;
						else
							if (Pair.Value == "TCP/IP")
							Connection.Mode = ConnectionParams.ConnectionState.Ethernet;
						else
							Connection.Mode = ConnectionParams.ConnectionState.Serial;
						break;

					case "NumPort":
						Connection.PortName = ((string)Pair.Value).Trim();
						break;

					case "Velocity":
						// int.Parse throws FormatException on a non-numeric value; " 9600 " is
						// trimmed and becomes 9600.
						Connection.BaudRate = int.Parse(((string)Pair.Value).Trim());
						break;

					case "IPAddress":
						Connection.Host = ((string)Pair.Value).Trim();
						break;

					case "IPPort":
						// The port number stays a string here; it is not parsed.
						Connection.PortNumber = ((string)Pair.Value).Trim();
						break;

					case "AccessPassword":
						this.AccessPassword = ((string)Pair.Value).Trim();
						break;

					case "OperatorPasswor":
						this.OperatorPasswor = ((string)Pair.Value).Trim();
						break;
				}
			}
		}

		#region Проинициализировать устройство
		public override bool InitDevice(bool FullInit = false, bool Program = false)
		{
			// The named entry point receives this instance and both flags, and its result is
			// unboxed to bool.
			return (bool)EmbeddedResources.CreateResourceHandle().crp(EmbeddedResources.GetResourceStream(), "InitDeviceAtolKKT", this, FullInit, Program);
		}
		#endregion

		public override void RegisterCheck(DataCommand DataCommand, RezultCommandKKm RezultCommand)
		{
			EmbeddedResources.CreateResourceHandle().apn(EmbeddedResources.GetResourceStream(), "RegisterCheckAtolKKT", this, DataCommand, RezultCommand);
		}

		public override void OpenShift(DataCommand DataCommand, RezultCommandKKm RezultCommand)
		{
			Error = String.Empty;
			// The returned flag decides at the end whether this method closes the port, so a port
			// that was already open stays open.
			bool portOpen = PortOpen(System.IO.Ports.Parity.None);
			if (IsCommandBad(RezultCommand, null, portOpen))
				return;

			// Initialisation runs only while IsInit is false, and the second check catches a
			// failed InitDevice before any command is sent.
			if (!IsInit)
				InitDevice();

			if (IsCommandBad(RezultCommand, null, portOpen))
				return;

			// The cashier is set before entering mode 1, and the single check after EnterMode
			// covers both steps.
			SerCashier(DataCommand);

			EnterMode(1);

			if (IsCommandBad(RezultCommand, null, portOpen)) return;

			MemoryStream DataSt = new MemoryStream();
			BinaryWriter BinDataSt = new BinaryWriter(DataSt);

			BinDataSt.Write((Byte)0x00); //пароль 

			byte[] rc = RunCommand(0x9A, DataSt, true, 0, 20000);
			if (IsCommandBad(RezultCommand, rc, portOpen, false, "Ошибка прикрытия смены"))
				return;

			// Session and check data and the document link are read only after the command
			// succeeded.
			GetCheckAndSession(RezultCommand, true, true);
			RezultCommand.QRCode = GetUrlDoc();

			if (portOpen)
			{
				PortClose();
			}

			//$Выполнено успешно
			RezultCommand.Status = Unit.ExecuteStatus.Ok;
		}

		public override void CloseShift(DataCommand DataCommand, RezultCommandKKm RezultCommand, bool ClearText = false)
		{
			Error = String.Empty;
			bool portOpen = PortOpen(System.IO.Ports.Parity.None);

			if (IsCommandBad(RezultCommand, null, portOpen))
				return;

			if (!IsInit)
				InitDevice();

			if (IsCommandBad(RezultCommand, null, portOpen))
				return;

			// Counters are read once before the shift is closed and again afterwards with
			// different flags.
			GetCheckAndSession(RezultCommand, true);

			EnterMode(3);
			if (IsCommandBad(RezultCommand, null, portOpen))
				return;

			// Unlike OpenShift, the cashier is set after the mode switch here.
			SerCashier(DataCommand);

			MemoryStream DataSt = new MemoryStream();
			BinaryWriter BinDataSt = new BinaryWriter(DataSt);
			byte[] rc = RunCommand(0x5A, DataSt, true, 0, 5000); 
			if (IsCommandBad(RezultCommand, rc, portOpen, false, "Ошибка закрытия смены"))
				return;

			// Polls at most 20 times at 500 ms, about 10 seconds, and stops as soon as GetMode no
			// longer reports '3' then '2'.
			for (int i = 0; i < 20; i++)
			{
				System.Threading.Thread.Sleep(500);
				char[] modeResult = GetMode();
				if (modeResult[0] != '3' || modeResult[1] != '2') { break; }
			}

			GetCheckAndSession(RezultCommand, false, true);

			RezultCommand.QRCode = GetUrlDoc();

			if (portOpen)
			{
				PortClose();
			}

			RezultCommand.Status = Unit.ExecuteStatus.Ok;

		}

		public override void XReport(DataCommand DataCommand, RezultCommandKKm RezultCommand)
		{
			Error = String.Empty;
			bool portOpen = PortOpen(System.IO.Ports.Parity.None);
			if (IsCommandBad(RezultCommand, null, portOpen))
				return;

			if (!IsInit)
				InitDevice();

			if (IsCommandBad(RezultCommand, null, portOpen))
				return;

			EnterMode(2);

			if (IsCommandBad(RezultCommand, null, portOpen)) return;

			MemoryStream DataSt = new MemoryStream();
			BinaryWriter BinDataSt = new BinaryWriter(DataSt);

			BinDataSt.Write((Byte)1);
			byte[] rc = RunCommand(0x67, DataSt, true, 0, 30000);
			// The result of this check does not stop the method, so the mode polling and the Ok
			// status follow even after an error.
			IsCommandBad(RezultCommand, rc, portOpen, false, "Ошибка X-отчета");

			// Error is saved before the polling and restored after PortClose, so messages from
			// those calls do not replace the report's own error.
			string ErrorSave = this.Error;
			for (int i = 0; i < 20; i++)
			{
				System.Threading.Thread.Sleep(500);
				char[] modeResult = GetMode();
				if (modeResult[0] != '2' || modeResult[1] != '2') { break; }
			}
			
			if (portOpen)
			{
				PortClose();
			}
			Error = ErrorSave;

			RezultCommand.Status = Unit.ExecuteStatus.Ok;

		}

		public override void OfdReport(DataCommand DataCommand, RezultCommandKKm RezultCommand)
		{
			// This guard returns before the port is opened and leaves RezultCommand.Status
			// untouched.
			if (!IsOfdSupported) { Error = "Неверный статус ККТ (нет прав)"; return; }

			byte[] rc = null;
			Error = String.Empty;
			bool portOpen = PortOpen(System.IO.Ports.Parity.None);

			if (IsCommandBad(RezultCommand, null, portOpen))
				return;

			if (!IsInit)
				InitDevice();

			if (IsCommandBad(RezultCommand, null, portOpen))
				return;

			EnterMode(0);

			if (IsCommandBad(RezultCommand, null, portOpen)) return;

			// Error is cleared on both sides of command 0x82, so a failure there never stops the
			// report that follows.
			Error = String.Empty;
			rc = RunCommand(0x82, new MemoryStream(new byte[] { 0x01, 0x06, 0x00 }), true, 0, 20000);
			Error = String.Empty;

			EnterMode(2);

			if (IsCommandBad(RezultCommand, null, portOpen)) return;

			rc = RunCommand(0x67, new MemoryStream(new byte[] { 0x09 }), true, 0, 20000);
			if (IsCommandBad(RezultCommand, rc, portOpen, false, "Ошибка X/Z"))
				return;

			for (int i = 0; i < 20; i++)
			{
				System.Threading.Thread.Sleep(500);
				char[] modeResult = GetMode();
				if (modeResult[0] != '2' || modeResult[1] != '2') { break; }
			}

			// The device is returned to mode 0 before the port is closed.
			EnterMode(0);

			if (IsCommandBad(RezultCommand, null, portOpen)) return;

			if (portOpen)
			{
				PortClose();
			}

			RezultCommand.Status = Unit.ExecuteStatus.Ok;

		}

		public override void OpenCashDrawer(DataCommand DataCommand, RezultCommandKKm RezultCommand)
		{
			Error = String.Empty;
			bool portOpen = PortOpen(System.IO.Ports.Parity.None);

			if (IsCommandBad(RezultCommand, null, portOpen))
				return;

			if (!IsInit)
				InitDevice();

			if (IsCommandBad(RezultCommand, null, portOpen))
				return;

			// The command is sent with an empty payload, and no mode switch is made first.
			byte[] rc = RunCommand(0x80, new MemoryStream(), true, 0, 5000);

			if (IsCommandBad(RezultCommand, rc, portOpen, false, "Ошибка открытия денежного ящика"))
				return;

			if (portOpen)
			{
				PortClose();
			}
			//$Выполнено успешно
			RezultCommand.Status = Unit.ExecuteStatus.Ok;

		}

		public override void DepositingCash(DataCommand DataCommand, RezultCommandKKm RezultCommand)
		{
			Error = String.Empty;
			bool portOpen = PortOpen(System.IO.Ports.Parity.None);

			if (IsCommandBad(RezultCommand, null, portOpen))
				return;

			if (!IsInit)
				InitDevice();

			if (IsCommandBad(RezultCommand, null, portOpen))
				return;

			EnterMode(1);

			if (IsCommandBad(RezultCommand, null, portOpen)) return;

			// The amount goes out as an integer count of hundredths: 150.25 gives 15025, and
			// 10.005 gives 1000 because the cast truncates. A value above int.MaxValue hundredths
			// makes the cast throw OverflowException.
			decimal Summa = (decimal)DataCommand.Amount;
			MemoryStream data = new MemoryStream();
			BinaryWriter binDataSt = new BinaryWriter(data);

			binDataSt.Write((Byte)0);
			// Five bytes follow the leading zero byte; PaymentCash sends the same layout.
			IntToStream(binDataSt, (int)(Summa * 100), 5);
			byte[] rc = RunCommand(0x49, data, true, 0, 5000);
			if (IsCommandBad(RezultCommand, rc, portOpen, false, "Ошибка внесения денег"))
				return;

			if (portOpen)
			{
				PortClose();
			}
			//$Выполнено успешно
			RezultCommand.Status = Unit.ExecuteStatus.Ok;
		}

		public override void PaymentCash(DataCommand DataCommand, RezultCommandKKm RezultCommand)
		{
			Error = String.Empty;
			bool portOpen = PortOpen(System.IO.Ports.Parity.None);

			if (IsCommandBad(RezultCommand, null, portOpen))
				return;

			if (!IsInit)
				InitDevice();

			if (IsCommandBad(RezultCommand, null, portOpen))
				return;

			EnterMode(1);

			if (IsCommandBad(RezultCommand, null, portOpen)) return;

			decimal Summa = (decimal)DataCommand.Amount;
			MemoryStream data = new MemoryStream();
			BinaryWriter binDataSt = new BinaryWriter(data);

			binDataSt.Write((Byte)0);
			IntToStream(binDataSt, (int)(Summa * 100), 5);
			// Only the command byte differs from DepositingCash; the payload is built the same
			// way.
			byte[] rc = RunCommand(0x4F, data, true, 0, 5000);
			if (IsCommandBad(RezultCommand, rc, portOpen, false, "Ошибка выемки денег"))
				return;

			if (portOpen)
			{
				PortClose();
			}

			RezultCommand.Status = Unit.ExecuteStatus.Ok;
		}

		public override void GetLineLength(DataCommand DataCommand, RezultCommandKKm RezultCommand)
		{
			Error = String.Empty;
			if (!IsInit)
				InitDevice();
			// No port is opened here: the width comes from Kkm.PrintingWidth after initialisation,
			// if one was needed.
			RezultCommand.LineLength = Kkm.PrintingWidth;
			//$Выполнено успешно
			RezultCommand.Status = Unit.ExecuteStatus.Ok;
		}
	}

}
