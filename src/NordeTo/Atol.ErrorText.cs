/*
 * Turns a one-byte device error code into a Russian message and stores it in Error, prefixed by
 * the caller's context text. The method returns true on every path. Most codes resolve through one
 * flat switch that only picks a string; the final text is built once after the switch. Code 238
 * alone queries the device again through GetValueInRegistr and decodes three values from the
 * returned bytes: a two-byte error code, a two-byte handler code and an optional operator byte.
 * The wording is then refined by comparing those values with lastCommand, which is shared state:
 * it is saved before that read and restored after it. Codes with no case still produce a message,
 * with an empty description.
 */
using System;
using System.Management;
using System.Net.Sockets;
using System.IO.Ports;

namespace NordeTo
{
    /// <summary>
    /// Класс работы с драйвером АТОЛ
    /// </summary>
    public partial class Atol : KkmDriverBase
    {
        /// <summary>
        ///  Создание сообщения об ошибке
        /// </summary>
        /// <param name="ErrorByte">byte "ошибка"</param>
        /// <param name="TextError">Текст ошибки</param>
        /// <returns>Завершение создания сообщения</returns>
        public Boolean CreateTextError(Byte ErrorByte, String TextError)
        {
            // Starts empty so that any code without a case, and any 238 path that matches no inner
            // case, still yields a string, just with nothing after the " - " separator. For
            // example, ErrorByte 99 with TextError "Оплата" gives "Оплата: ошибка 99 - ".
            String ErrorText = "";
            // The byte is matched by its decimal value against fixed cases. Values between cases
            // (2–7, 9, 23, 28, 29, 34–60 and others) have no text and fall through to the generic
            // format with an empty description.
            switch (ErrorByte)
            {
                // Each ordinary case only assigns ErrorText and breaks; the final string is
                // assembled once after the switch. Supporting another code therefore needs just
                // one more case here, with no change to the formatting.
                case 1:
                    ErrorText = "Неисправимая ошибка ФП";
                    break;
                case 8:
                    ErrorText = "Не хватает денег в ящике";
                    break;
                case 10:
                    ErrorText = "Неверный пароль";
                    break;
                case 11:
                    ErrorText = "Некорректное значение параметра";
                    break;
                case 12:
                    ErrorText = "Неверная длина команды";
                    break;
                case 13:
                    ErrorText = "Нет такой команды";
                    break;
                case 14:
                    ErrorText = "Неизвестный тип документа";
                    break;
                case 15:
                    ErrorText = "Тип чека не совпадает с типом открытого";
                    break;
                case 16:
                    ErrorText = "Неверное состояние ККМ";
                    break;
                case 17:
                    // The text embeds "\n", so the resulting Error string spans two lines when
                    // shown. The same holds for codes 102, 110, 112, 145, 164 and 217.
                    ErrorText = "Нельзя открыть чек: ККМ заблокирована\n(может потребоваться ввод кода защиты ККМ or команда д.б. разрешена ФП)";
                    break;
                case 18:
                    ErrorText = "Нельзя сделать отчет: нет денег в ящике";
                    break;
                case 19:
                    ErrorText = "ККМ заблокирована, идёт печать предыдущего документа";
                    break;
                case 20:
                    ErrorText = "Заводской номер уже задан";
                    break;
                case 21:
                    ErrorText = "Излишние аргументы в команде";
                    break;
                case 22:
                    ErrorText = "Некорректный заводской номер";
                    break;
                // Code 23 has no case, so it gets the empty-description fallback rather than this
                // text.
                case 24:
                    ErrorText = "Идёт печать результатов выполнения предыдущей команды";
                    break;
                case 25:
                    ErrorText = "Для чековой ленты ККМ не установлено значение бита оптического датчика";
                    break;
                case 26:
                    ErrorText = "Переполнение накоплений в ККМ";
                    break;
                case 27:
                    ErrorText = "Итог чека меньше заданной минимальной суммы чека";
                    break;
                case 30:
                    ErrorText = "Понижение цены невозможно: идёт обработка чека, чек закрыт печатается";
                    break;
                case 31:
                    ErrorText = "Неверная дата";
                    break;
                case 32:
                    ErrorText = "Отчёт с гашением прервать нельзя";
                    break;
                case 33:
                    ErrorText = "Команда недоступна в нефискальном режиме";
                    break;
                // The codes jump from 33 to 61 here; everything in between is left to the
                // fallback.
                case 61:
                    ErrorText = "Нельзя закрыть Z-отчёт не всеми квитанциями";
                    break;
                case 62:
                    ErrorText = "Первая квитанция со всеми реквизитами отсутствует или неверная";
                    break;
                case 63:
                    ErrorText = "Итоговая квитанция со всеми реквизитами отсутствует";
                    break;
                case 64:
                    ErrorText = "Невозможно закончить открытый сторонний чек";
                    break;
                case 65:
                    ErrorText = "Режим советской работы, но нет истекшей лицензии";
                    break;
                case 66:
                    ErrorText = "Слишком много отчётов";
                    break;
                case 67:
                    ErrorText = "Необходимо выполнить Z-отчёт";
                    break;
                case 68:
                    ErrorText = "Оплата не соответствует позиции чека";
                    break;
                case 69:
                    ErrorText = "Необходимо ввести код налогоплательщика";
                    break;
                case 70:
                    ErrorText = "В ККМ нет необходимого принтера";
                    break;
                // The codes jump again, from 70 to 102; the unlisted values 71–101 produce the
                // empty description.
                case 102:
                    ErrorText = "Недопустимая операция с данным платежом\n(неправильный вид отмены)";
                    break;
                case 103:
                    ErrorText = "Операция не может быть горизонтальной";
                    break;
                case 104:
                    ErrorText = "Сумма скидок и надбавок на чек вместе со скидкой/надбавкой на эту операцию не может превышать 99.99% от суммы чека";
                    break;
                case 105:
                    ErrorText = "Аннулируемая сумма не может превышать сумы исходного платежа и/или сумма товарных строк не может быть меньше суммы аннулирования (после скидок/надбавок на товарные строки";
                    break;
                case 106:
                    ErrorText = "Неверный флаг типа расчета (значение больше или меньше допустимых)";
                    break;
                case 107:
                    ErrorText = "Недостаточно денег в ящике";
                    break;
                case 108:
                    ErrorText = "Сумма чека меньше суммы сдачи";
                    break;
                case 109:
                    ErrorText = "Неверный номер строки";
                    break;
                case 110:
                    ErrorText = "Данный платёж невозможно отменить в дневном Z-отчёте\n(неправильный вид отмены)";
                    break;
                case 111:
                    ErrorText = "Слишком много итогов";
                    break;
                case 112:
                    ErrorText = "Команда разрешена только в первом платеже\n(итоге)";
                    break;
                case 113:
                    ErrorText = "Сумма чека не равна сумме товарных строк";
                    break;
                case 114:
                    ErrorText = "Не открыт чек";
                    break;
                case 115:
                    ErrorText = "Команда разрешена только при открытом чеке";
                    break;
                case 117:
                    ErrorText = "Неверное количество";
                    break;
                case 118:
                    ErrorText = "Итоговая (отменяемая) сумма не может превышать сумму исходной операции";
                    break;
                case 122:
                    ErrorText = "Сумма скидок и надбавок должна быть больше минимально возможной суммы скидки/надбавки (0.01)";
                    break;
                case 123:
                    ErrorText = "После скидки/надбавки на операцию должна остаться положительная сумма (больше 0)";
                    break;
                case 124:
                    ErrorText = "После скидок/надбавок на чек вместе со скидкой/надбавкой на эту операцию сумма чека должна остаться положительной (больше или равно 0)";
                    break;
                case 125:
                    ErrorText = "Нельзя дать скидку/надбавку на цену и аннулировать скидку/надбавку в одной строке";
                    break;
                case 126:
                    ErrorText = "В ККМ открыт заказ";
                    break;
                case 127:
                    ErrorText = "Недопустимая операция с привязкой к банковскому документу";
                    break;
                case 128:
                    ErrorText = "Не был привязан чек к банковскому документу";
                    break;
                case 129:
                    ErrorText = "Документ открыт другим операторм";
                    break;
                case 130:
                    ErrorText = "Нет открытого документа";
                    break;
                case 132:
                    ErrorText = "Количество вносимых/выплачиваемых денег должно быть положительным (больше 0)";
                    break;
                case 134:
                    ErrorText = "Не наступило время следующей активизации функции";
                    break;
                case 135:
                    ErrorText = "Невозможно повторить документ, вывод которого был прерван";
                    break;
                case 136:
                    ErrorText = "Чек закрыт - операции закрытия, отмены, сдачи невозможны";
                    break;
                case 137:
                    ErrorText = "Смена уже открыта - продажи невозможны";
                    break;
                case 138:
                    ErrorText = "Смена не открыта - продажи невозможны";
                    break;
                case 140:
                    ErrorText = "В ККМ нет денег для выплаты";
                    break;
                case 141:
                    ErrorText = "Ошибка связи с ФП";
                    break;
                case 142:
                    ErrorText = "Ошибка в параметрах команды для данного типа оплаты по банковской карте";
                    break;
                case 143:
                    ErrorText = "Не совпадает код авторизации транзакции";
                    break;
                case 145:
                    ErrorText = "Произошла ошибка при взаимодействии со вторым экраном\n(недоступен, не POS-экран)";
                    break;
                case 146:
                    ErrorText = "Некорректная операция";
                    break;
                // Code 170 below carries exactly the same text. Only the number printed in the
                // final string tells the two apart.
                case 147:
                    ErrorText = "Отрицательный итог чека";
                    break;
                case 148:
                    ErrorText = "Неверный тип открытой смены";
                    break;
                case 149:
                    ErrorText = "Невозможно закрыть чек данного типа";
                    break;
                case 150:
                    ErrorText = "Ошибка протокола обмена с ФП";
                    break;
                case 151:
                    ErrorText = "Неверные дата и/или время";
                    break;
                case 152:
                    ErrorText = "Сумма чека по секции меньше суммы сторноваемого оборота по ней";
                    break;
                case 154:
                    ErrorText = "Открыт чек аннулирования – продолжение невозможно";
                    break;
                case 155:
                    ErrorText = "Смена превысила 24 часа – вывод Z-отчёта обязателен";
                    break;
                case 156:
                    ErrorText = "ККМ не отвечает (НЕТ СВЯЗИ с ККМ)";
                    break;
                case 157:
                    ErrorText = "ККМ заблокирована, идёт печать результатов выполнения предыдущей команды";
                    break;
                case 158:
                    ErrorText = "ККМ заблокирована, ждет команды продолжения печати";
                    break;
                case 159:
                    ErrorText = "ККМ заблокирована по неверному паролю налогового инспектора";
                    break;
                case 160:
                    ErrorText = "Требуется выполнить общее гашение";
                    break;
                case 161:
                    ErrorText = "Некорректные параметры в команде обращения к принтеру чеков";
                    break;
                case 162:
                    ErrorText = "Нет чековой ленты";
                    break;
                case 163:
                    ErrorText = "Некорректные параметры в команде для данной модели ККМ";
                    break;
                case 164:
                    ErrorText = "Некорректная настройка АЦП\n(Не рабочий диапазон напряжений)";
                    break;
                case 165:
                    ErrorText = "Команда не поддерживается в данной подмодели ККМ";
                    break;
                case 166:
                    ErrorText = "Данная независимая команда выполняется только после закрытия чека";
                    break;
                case 167:
                    ErrorText = "Команда не поддерживается в данном подрежиме";
                    break;
                case 168:
                    ErrorText = "Ошибка настроек самообслуживания";
                    break;
                case 169:
                    ErrorText = "Неверное состояние ЭКЛЗ";
                    break;
                // Same text as code 147; the printed byte is what distinguishes them.
                case 170:
                    ErrorText = "Отрицательный итог чека";
                    break;
                case 171:
                    ErrorText = "Ошибка при подсчете нарастающих сумм в ЭКЛЗ";
                    break;
                case 172:
                    ErrorText = "Сумма налогов позиции строки больше, чем сама позиция строки";
                    break;
                case 173:
                    ErrorText = "Неверная ставка или сумма налога в позиции чека";
                    break;
                case 174:
                    ErrorText = "Ошибка ЭКЛЗ: межсекционный пробел в КЛ";
                    break;
                case 176:
                    ErrorText = "Лицензия ЭКЛЗ уже была введена";
                    break;
                case 177:
                    ErrorText = "Не найдена первая запись о вводе лицензии ЭКЛЗ";
                    break;
                case 178:
                    ErrorText = "Нет резервных регистров перерасчета";
                    break;
                // Same text as code 178, so these two codes differ only in the number printed.
                case 179:
                    ErrorText = "Нет резервных регистров перерасчета";
                    break;
                // Same text as code 151; again only the printed number tells them apart.
                case 180:
                    ErrorText = "Неверные дата и/или время";
                    break;
                case 181:
                    ErrorText = "Все доступные резервные регистры перерасчета ЭКЛЗ выделены для регистров ККМ";
                    break;
                case 182:
                    ErrorText = "Переполнение при попытке добавить денежную сумму к уже существующим (по модулю) накоплениям в ФП";
                    break;
                case 183:
                    ErrorText = "Не принят ключ очистки на карте активации для кассы";
                    break;
                case 184:
                    ErrorText = "Не принят ключ очистки на карте активации для ЭКЛЗ";
                    break;
                case 186:
                    ErrorText = "Ошибка ЭКЛЗ";
                    break;
                case 190:
                    ErrorText = "Терминал в сервисном состоянии";
                    break;
                case 191:
                    ErrorText = "Неисправимая ошибка ППР";
                    break;
                case 200:
                    ErrorText = "ЭКЛЗ не введена";
                    break;
                case 201:
                    ErrorText = "ЭКЛЗ отсутствует";
                    break;
                case 202:
                    ErrorText = "Формат ЭКЛЗ: “ФН не введен“";
                    break;
                case 203:
                    ErrorText = "ЭКЛЗ отсутствует, ККМ заблокирована";
                    break;
                case 204:
                    ErrorText = "Введенный тип ФН не совпадает с прошитым в кассе типом ФН";
                    break;
                case 205:
                    ErrorText = "Используется ФН для другой модели ККМ";
                    break;
                case 207:
                    ErrorText = "Отсутствуют денежные документы для обработки";
                    break;
                case 208:
                    ErrorText = "Формат ФН: ЭКЛЗ не введена";
                    break;
                case 209:
                    ErrorText = "Формат ФН: ЭКЛЗ отсутствует, ККМ не зарегистрирована";
                    break;
                case 210:
                    ErrorText = "Срок эксплуатации ЭКЛЗ истек";
                    break;
                case 211:
                    ErrorText = "Переполнение ЭКЛЗ (снижен ресурс)";
                    break;
                case 212:
                    ErrorText = "ЭКЛЗ: некорректный формат или параметр команды";
                    break;
                case 213:
                    ErrorText = "Некорректное состояние ЭКЛЗ";
                    break;
                case 214:
                    ErrorText = "Авария ЭКЛЗ";
                    break;
                case 215:
                    ErrorText = "Авария крипто-процессора ЭКЛЗ";
                    break;
                case 216:
                    ErrorText = "Исчерпан временной ресурс на использование ключа";
                    break;
                case 217:
                    ErrorText = "Требуется выполнить сброс электронного замка\nToken";
                    break;
                case 218:
                    ErrorText = "Исчерпан ресурс КС до окончания смены";
                    break;
                case 219:
                    ErrorText = "Токен не аутентифицирован/Некорректный ответ токена";
                    break;
                case 220:
                    ErrorText = "Ошибка веб-сервиса";
                    break;
                case 221:
                    ErrorText = "Ошибка исполнения веб-запроса";
                    break;
                case 222:
                    ErrorText = "Ошибка регистрации – проверьте правильность ввода и наличие в БД";
                    break;
                case 223:
                    ErrorText = "При вызове веб-сервиса произошла исключительная ситуация";
                    break;
                case 224:
                    ErrorText = "Ошибка подключения к внутреннему DNS-серверу ККМ";
                    break;
                case 225:
                    ErrorText = "Ошибка конфигурации Firewall";
                    break;
                case 228:
                    ErrorText = "Ошибка обработки транзакции Эквайрингом";
                    break;
                case 229:
                    ErrorText = "Ошибка идентификации устройства на сервере";
                    break;
                case 230:
                    ErrorText = "Ошибка проверки состояния транзакции в Эквайринге";
                    break;
                case 231:
                    ErrorText = "Некорректные параметры в запросе";
                    break;
                case 232:
                    ErrorText = "Ошибка ритуала активизации/перевыпуска КС";
                    break;
                case 233:
                    ErrorText = "Требуется выполнить Отчёт о перерегистрации";
                    break;
                case 234:
                    ErrorText = "Платежная система недоступна";
                    break;
                case 235:
                    ErrorText = "Ошибка эквайринга";
                    break;
                case 236:
                    ErrorText = "Исчерпан ресурс КС";
                    break;
                // This text already contains the number, so the final string shows it twice, e.g.
                // "Печать: ошибка 237 - Ошибка 237 (unknown)".
                case 237:
                    ErrorText = "Ошибка 237 (unknown)";
                    break;
                // This is the only case that talks to the device again. It reads a byte block with
                // GetValueInRegistr and decodes a detailed code from it. Any exception during the
                // read or decode is swallowed by the catch, including a null result (its Length
                // access throws) or a result that is not a Byte[] (the cast throws). The code then
                // falls back to the generic message.
                case 238:
                    try
                    {
                        // lastCommand is saved first because the refinements below compare it
                        // against specific command bytes. Restoring it right after the read means
                        // those checks see the value from before the read, whatever the read
                        // leaves in it.
                        Byte ECHO = lastCommand;
                        // The result is cast directly to Byte[]; a value of any other type raises
                        // InvalidCastException, which the outer catch handles.
                        Byte[] ED = (Byte[])GetValueInRegistr(55, 0, 0, typeof(Byte[]), 0, 0);
                        lastCommand = ECHO;
                        // If the returned data is shorter than this, no detailed message is built
                        // and the generic message below is given.
                        if (ED.Length >= 8)
                        {
                            // Bytes 4 and 5 form a big-endian 16-bit code; bytes 0–3 are not read.
                            // Example: ED[4]=0x02 and ED[5]=0x05 give (2<<8)+5 = 0x205 = 517,
                            // which selects the "Ошибка соединения" case below.
                            Int32 ErrorCode = (ED[4] << 8) + ED[5];
                            // Same big-endian combination, from bytes 6 and 7. Example: 0x04 and
                            // 0x21 give 0x421 = 1057, which is the value case 0x205 tests for.
                            Int32 HandlerCode = (ED[6] << 8) + ED[7];
                            // -1 marks the operator byte as absent. It can never equal 0 or 0xF0,
                            // so the printer suffixes under 0x203 and 0x204 are skipped when there
                            // is no ninth byte.
                            Int32 OperatorCode = -1;

                            // With exactly 8 bytes, ED[8] is out of range; the
                            // IndexOutOfRangeException is swallowed by the empty catch and
                            // OperatorCode keeps -1. A block of 9 or more bytes gives a value from
                            // 0 to 255.
                            try
                            {
                                OperatorCode = ED[8];
                            }
                            catch
                            {
                            }

                            // Inner codes are two-byte values in the 0x1xx and 0x2xx groups. An
                            // ErrorCode with no case leaves ErrorText empty, but the detailed
                            // format below is still used, e.g. "Печать: ошибка 238, код 772 - ".
                            switch (ErrorCode)
                            {
                                // Cases 0x101–0x109 and 0x201, 0x202 and 0x207–0x209 only set
                                // text. Only 0x203–0x206 look at lastCommand or the decoded
                                // handler and operator values.
                                case 0x101:
                                    ErrorText = "Ошибка устройства ФП";
                                    break;
                                case 0x102:
                                    ErrorText = "Внутренняя ошибка устройства ФП";
                                    break;
                                case 0x103:
                                    ErrorText = "ФП в режиме вывода информации";
                                    break;
                                case 0x104:
                                    ErrorText = "Ошибочное состояние ФП";
                                    break;
                                case 0x105:
                                    ErrorText = "Ошибка ключа и запрошенного действия";
                                    break;
                                case 0x106:
                                    ErrorText = "Внутренняя ошибка ФП";
                                    break;
                                case 0x107:
                                    ErrorText = "Переполнение ФП(Снижен ресурс)";
                                    break;
                                case 0x108:
                                    ErrorText = "Неверная длина параметров в ФП";
                                    break;
                                case 0x109:
                                    ErrorText = "Неверный формат или параметр команды ФП";
                                    break;
                                case 0x201:
                                    ErrorText = "Вызываемая функция не разрешена в ФП";
                                    break;
                                case 0x202:
                                    ErrorText = "Неверная дата/время в ККМ";
                                    break;
                                case 0x203:
                                    ErrorText = "Ошибка данных в драйвере";
                                    // A suffix is added only when the restored lastCommand is
                                    // 0xE8. Operator byte 0 and 0xF0 exclude each other, so at
                                    // most one suffix is appended. Case 0x204 below repeats the
                                    // same pair of checks.
                                    if (lastCommand == 0xe8 && OperatorCode == 0)
                                        ErrorText += ". Убрана бумага в чековом принтере, нажмите «Печать»";
                                    if (lastCommand == 0xe8 && OperatorCode == 0xf0)
                                        ErrorText += ". Не подключен чековый принтер, подключите принтер и нажмите «Печать»";
                                    break;
                                case 0x204:
                                    ErrorText = "Ошибка соединения с таймаутом";
                                    if (lastCommand == 0xe8 && OperatorCode == 0)
                                        ErrorText += ". Убрана бумага в чековом принтере, нажмите «Печать»";
                                    if (lastCommand == 0xe8 && OperatorCode == 0xf0)
                                        ErrorText += ". Не подключен чековый принтер, подключите принтер и нажмите «Печать»";
                                    break;
                                case 0x205:
                                    ErrorText = "Ошибка соединения";
                                    // When lastCommand is 0xE8, exactly one of the two branches
                                    // runs, because one tests HandlerCode == 0x421 and the other
                                    // != 0x421. Either way the handler code is appended in
                                    // decimal; for any other command the bare text stays.
                                    if (lastCommand == 0xe8 && HandlerCode == 0x421)
                                    {
                                        // HandlerCode is printed in decimal, so 0x421 appears as
                                        // "код 1057".
                                        ErrorText = ErrorText + ", код " + HandlerCode.ToString() + ". Ошибка связи с ККМ. Убрана бумага в чековой ленте, или ее обрыв. Напечатайте любой чек и повторите операцию";
                                    }
                                    if (lastCommand == 0xe8 && HandlerCode != 0x421)
                                    {
                                        ErrorText = ErrorText + ", код " + HandlerCode.ToString() + ". Команда не выполнена";
                                    }
                                    break;
                                case 0x206:
                                    ErrorText = "Опера563";
                                    // The two checks test different command bytes (0x4A and 0xA6),
                                    // so at most one of them appends. A 0x4A command whose handler
                                    // code is neither 1173 nor 1174 keeps the bare text.
                                    if (lastCommand == 0x4a)
                                    {
                                        if (HandlerCode == 1173 || HandlerCode == 1174)
                                            ErrorText = ErrorText + ", код " + HandlerCode.ToString() + ". Ошибка регистрации. Проверьте правильность ввода";
                                    }
                                    // 0x3E8 is 1000 and the comparison is strict: handler code
                                    // 1000 adds nothing, while 1001 adds the suffix.
                                    if (lastCommand == 0xa6 && HandlerCode > 0x3e8)
                                        ErrorText = ErrorText + ", код " + HandlerCode.ToString() + ". Команда не выполнена. Проверьте бумагу, крышку или подойдите к монитору";
                                    break;
                                case 0x207:
                                    // This text is still delivered through the same error format,
                                    // since nothing in this method returns false.
                                    ErrorText = "Удачное соединение с ККМ";
                                    break;
                                case 0x208:
                                    ErrorText = "Неопределенная ошибка в драйвере";
                                    break;
                                case 0x209:
                                    ErrorText = "Ошибка соединения с сервером";
                                    break;
                            }

                            // The detailed format puts the inner code, in decimal, between the
                            // byte and the text. Example: TextError "Печать", ErrorCode 0x205,
                            // HandlerCode 0x421 and lastCommand 0xE8 give "Печать: ошибка 238, код
                            // 517 - Ошибка соединения, код 1057. Ошибка связи с ККМ…".
                            Error = TextError + ": ошибка " + ErrorByte + ", код " + ErrorCode.ToString() + " - " +
                                    ErrorText;
                            // Return here so the generic message below does not overwrite the
                            // detailed one.
                            return true;
                        }
                        // Reached only with a block shorter than 8 bytes. ErrorText is still empty
                        // here, so the generic format yields "TextError: ошибка 238 - ".
                        break;
                    }
                    catch
                    {
                        // Any exception in the read, the cast or the decoding lands here. Error is
                        // still set by the generic format below, so the caller gets a message even
                        // then.
                        break;
                    }
            }

            // The generic format is context text, then the byte in decimal, then the description.
            // Example: ErrorByte 162 with TextError "Печать чека" gives "Печать чека: ошибка 162 -
            // Нет чековой ленты". Each call overwrites Error, so a previous message is replaced.
            Error =    
                TextError +
                ": ошибка " +
                ErrorByte +
                " - " +
                ErrorText;
            // Both exits return true, so the result does not show whether the code was recognised.
            // That can be seen only from Error, where an unrecognised code leaves nothing after "
            // - ".
            return true;
        }
    }
}
