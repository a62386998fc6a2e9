/*
 * Reads the current check and session numbers from device registers and writes cashier, agent and
 * supplier details as numbered properties through WriteProp. Register reads and writes report
 * failures through the shared Error field. Some steps clear Error to make a failure non-fatal, and
 * IsCommandBad decides when an operation stops. The data setters return false at the first
 * reported problem and leave any tags already written in place.
 */
using System;

namespace NordeTo {
    public partial class Atol : KkmDriverBase {
        /// <summary>
        /// Both numbers are always read. Each is copied into RezultCommand only if its flag is set
        /// and neither check fails.
        /// </summary>
        public override void GetCheckAndSession(Unit.RezultCommandKKm RezultCommand, bool IsSessionNumber = true, bool IsCheckNumber = true) {
            int SessionNumber;
            long CheckNumber = 0;
            bool CheckNumberGo = false;
            // With OFD support the check number comes from register 52 as raw bytes. A failed read
            // clears Error and falls back to register 19 below.
            if (IsOfdSupported) {
                Error = String.Empty;
                byte[] StreamFromRegistr = GetValueInRegistr(52, 0, 0, typeof(byte[]), 0, 0);
                if (Error != String.Empty) {
                    Error = String.Empty;
                } else {
                    // A successful read shorter than 8 bytes leaves CheckNumber at 0 and still
                    // skips the fallback, because CheckNumberGo is set either way.
                    if (StreamFromRegistr.Length >= 8) {
                        CheckNumber = IntFromStream(StreamFromRegistr, 2, 5);
                    }
                    CheckNumberGo = true;
                }
            }
            if (!IsOfdSupported || !CheckNumberGo) {
                CheckNumber = (long)GetValueInRegistr(19, 0, 0, typeof(int), 2, 2);
            }
            if (IsCommandBad(RezultCommand, null, false, false, StringTable.ajl(1640652988), false)) {
                return;
            }
            // One is added to the register value, so a register reading 5 gives session number 6.
            SessionNumber = GetValueInRegistr(21, 0, 0, typeof(int), 2, 0) + 1;
            if (IsCommandBad(RezultCommand, null, false, false, StringTable.ajl(1640636161), false)) {
                return;
            }
            if (IsSessionNumber) {
                RezultCommand.SessionNumber = SessionNumber;
            }
            if (IsCheckNumber) {
                RezultCommand.CheckNumber = CheckNumber;
            }
        }
        public void SerCashier(Unit.DataCommand DataCommand) {
            if (IsOfdSupported) {
                if (!String.IsNullOrEmpty(DataCommand.CashierName)) {
                    // Error is cleared after each write, so a failed cashier write leaves no error
                    // behind.
                    WriteProp(!DataCommand.NotPrint, 1021, DataCommand.CashierName, 64, 0);
                    Error = String.Empty;
                }
                // The VATIN is written only when FfdVersion is 2 or higher.
                if (Kkm.FfdVersion >= 2 && !String.IsNullOrEmpty(DataCommand.CashierVATIN)) {
                    WriteProp(!DataCommand.NotPrint, 1203, DataCommand.CashierVATIN, 12, 0);
                    Error = String.Empty;
                }
            }            
        }
        public bool SetAgentData(Unit.DataCommand.TypeAgentData AgentData, bool OpenSerial) {
            // Each pass maps one property to a tag number. An empty value, or a property read that
            // throws, leaves TextTag empty and skips that tag.
            for (int TypeTag = 1; TypeTag <= 7; TypeTag++) {
                String TextTag = String.Empty;
                int Tg = 0;
                switch (TypeTag) {
                    case 1:
                        try { TextTag = AgentData.PayingAgentOperation; }
                        catch { }
                        Tg = 1044;
                        break;
                    case 2:
                        try { TextTag = AgentData.PayingAgentPhone; }
                        catch { }
                        Tg = 1073;
                        break;
                    case 3:
                        try { TextTag = AgentData.ReceivePaymentsOperatorPhone; }
                        catch { }
                        Tg = 1074;
                        break;
                    case 4:
                        try { TextTag = AgentData.MoneyTransferOperatorPhone; }
                        catch { }
                        Tg = 1075;
                        break;
                    case 5:
                        try { TextTag = AgentData.MoneyTransferOperatorName; }
                        catch { }
                        Tg = 1026;
                        break;
                    case 6:
                        try { TextTag = AgentData.MoneyTransferOperatorAddress; }
                        catch { }
                        Tg = 1005;
                        break;
                    case 7:
                        // PadRight fills a shorter VATIN to 12 characters with spaces, so a
                        // 10-character value gets two trailing spaces. A null value throws, the
                        // exception is swallowed, and the tag is skipped.
                        try { TextTag = AgentData.MoneyTransferOperatorVATIN.PadRight(12 , ' '); }
                        catch { }
                        Tg = 1016;
                        break;
                }
                if (Tg != 0 && TextTag != String.Empty) {
                    WriteProp(false, Tg, TextTag, -1, 0);
                }
                // This check runs on every pass, even when nothing was written, and the first
                // failure drops the remaining tags.
                if (IsCommandBad(null, null, OpenSerial, true, StringTable.ajl(1640636356), false)) {
                    return false;
                }
            }
            return true;
        }
        public bool SetPurveyorData(Unit.DataCommand.TypePurveyorData PurveyorData, bool OpenSerial, bool Head) {
            // Head selects the tags: true writes only phone tag 1171, while false writes only
            // VATIN tag 1226 and name tag 1225. A zero tag skips the write.
            for (int TypeTag = 1; TypeTag <= 3; TypeTag++) {
                String TextTag = String.Empty;
                int Tg = 0;
                switch (TypeTag) {
                    case 1:
                        try { TextTag = PurveyorData.PurveyorPhone; }
                        catch { }
                        Tg = Head ? 1171 : 0;
                        break;
                    case 2:
                        try { TextTag = PurveyorData.PurveyorVATIN.PadRight(12 , ' '); }
                        catch { }
                        Tg = !Head ? 1226 : 0;
                        break;
                    case 3:
                        try { TextTag = PurveyorData.PurveyorName; }
                        catch { }
                        Tg = !Head ? 1225 : 0;
                        break;
                }
                if (Tg != 0 && TextTag != String.Empty) {
                    WriteProp(false, Tg, TextTag, -1, 0);
                    // Unlike in SetAgentData, the check runs only after an actual write.
                    if (IsCommandBad(null, null, OpenSerial, true, StringTable.ajl(1640636317), false)) {
                        return false;
                    }
                }
            }
            return true;
        }
    }
}
