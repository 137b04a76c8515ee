/*
 * Runs a console simulator of an aligner that connects as a TCP client, answers text commands and
 * pushes status events. Main keeps reconnecting and polls Ctrl-key shortcuts that change the
 * simulated wafer, alarm, chipping and rotation settings. GetCommand is raised from
 * Communication's reader thread for each delimited message; it parses the command, updates the
 * static state fields and replies. Every outgoing line passes through Send, which adds the
 * response-type letter and the ALN1 prefix. getSTAT and SendGPIOEvent turn the shared state into
 * STAT and GPIO event payloads, and ChipInfo holds the chip list that alignment commands build.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace RA_Simu
{
    class Program
    {
        /// <summary>
        /// The order must match ResChar, because each value's ordinal picks its prefix letter in
        /// Send.
        /// </summary>
        enum ResType
        {
            ACK,
            NACK,
            EVENT,
            CANCEL
        }

        static Communication com = new Communication();
        static bool exit = false;
        /// <summary>
        /// These are the digits reported by getSTAT, in the order init, org, exec, mov, then spd as
        /// an index into spdChar. mov is 1 while moving and 2 after PAUS.
        /// </summary>
        static int init = 1;
        static int org = 0;
        static int exec = 0;
        static int mov = 0;
        static int spd = 0;
        static int rotate = 1;
        static bool clamp = false;
        static bool exist = false;
        /// <summary>
        /// SendSTATEvent sets this once a non-zero alarm code has been reported. CheckCancel
        /// requires both this flag and a non-zero alarmCode.
        /// </summary>
        static bool alarmOccured = false;
        static bool aligned = false;
        static bool withChipping = false;
        static string alarmCode = "0000";
        /// <summary>
        /// Holds the current rotation position in thousandths of a degree. ALGN and the ROT1
        /// sub-commands write it, and ROT1.GPOS reads it.
        /// </summary>
        static double dAngle = 0;
                
        /// <summary>
        /// Accepts any digit after ALN and captures the four-character command plus everything
        /// after it. For example, "oALN1.ROT1.STEP(+100)" gives cmd ROT1 and options ".STEP(+100)".
        /// </summary>
        static Regex cmdReg = new Regex(@"oALN\d\.(?<cmd>\w{4})(?<options>.*)", RegexOptions.IgnoreCase);
        static Random rnd = new Random();
        /// <summary>
        /// spd indexes this string, so speeds 0..20 each map to one character: 10 becomes 'A' and
        /// 20 becomes 'K'.
        /// </summary>
        static string spdChar = "0123456789ABCDEFGHIJK";
        static char[] ResChar = { 'a', 'n', 'e', 'c' };

        static void Main(string[] args)
        {
            // The handler runs on the Communication reader thread, not on this loop, and it shares
            // the static state with CheckKey.
            com.Recieved += GetCommand;

            Console.WriteLine("RA_Simu");
            Console.WriteLine("Ctrl-L: Ctrl Key List");
            Console.WriteLine("Start Communication");

            do
            {
                // After a disconnect, including one forced by Ctrl-I, the next pass reconnects
                // using the current ServerIP and announces itself with a CNCT event.
                if (!com.IsConnected)
                {
                    if (com.Connect())
                    {
                        Send("CNCT", ResType.EVENT);
                        Console.WriteLine();
                    }
                }

                CheckKey();

                Thread.Sleep(1);
            } while (!exit);

            com.Disconnect();
        }

        static void CheckKey()
        {
            if (Console.KeyAvailable)
            {
                var k = Console.ReadKey(true);
                if (k.Modifiers == ConsoleModifiers.Control)
                {
                    switch (k.Key)
                    {
                        case ConsoleKey.Q:
                            exit = true;
                            Console.WriteLine("Quit");
                            break;
                        case ConsoleKey.A:
                            Console.Write("Input Alarm Code (4 digits hex): ");
                            // The input is padded with zeros and cut to its first four characters:
                            // "12" becomes "1200" and empty input becomes "0000". Clearing
                            // alarmOccured lets the next STAT event report the code before motion
                            // commands start being cancelled.
                            alarmCode = (Console.ReadLine() + "0000").Substring(0, 4);
                            alarmOccured = false;
                            break;
                        case ConsoleKey.D:
                            withChipping = !withChipping;
                            Console.WriteLine("With{0} chipping", withChipping ? "" : "out");
                            break;
                        case ConsoleKey.W:
                            exist = !exist;
                            Console.WriteLine("Wafer: {0}", exist ? "Exist" : "Not Exist");
                            SendGPIOEvent();
                            Console.WriteLine();
                            break;
                        case ConsoleKey.I:
                            Console.Write("Input New IP: ");
                            string ip = Console.ReadLine();
                            var m = Regex.Match(ip, @"(\d{1,3}\.){3}(\d{1,3})");
                            if (m.Success)
                            {
                                if (com.IsConnected)
                                {
                                    com.Disconnect();
                                }
                                com.ServerIP = ip;
                            }
                            else Console.WriteLine("Not valid IP");
                            break;
                        case ConsoleKey.L:
                            Console.WriteLine("Ctrl-Q: Quit");
                            Console.WriteLine("Ctrl-A: Change alarm status");
                            Console.WriteLine("Ctrl-D: Toggle w/wo chipping");
                            Console.WriteLine("Ctrl-W: Toggle exist wafer");
                            Console.WriteLine("Ctrl-I: Change server IP address");
                            Console.WriteLine("Ctrl-T: Change rotation type");
                            break;
                        case ConsoleKey.T:
                            Console.Write("Input Rotation Type (0:CCW 1:CW): ");
                            // A non-numeric entry leaves rotate at 0, so the type is shown as CCW.
                            int.TryParse(Console.ReadLine(), out rotate);
                            Console.WriteLine("Rotation Type: {0}", rotate == 0 ? "CCW" : "CW");
                            break;                            
                        default:
                            break;
                    }
                    Console.WriteLine();
                }
            }
        }

        enum OPTION_TYPE
        {
            GTDT,
            STDT,
            VALUES,
            OTHER,
            NONE
        }

        static void GetCommand(object sender, StringEventArg e)
        {
            Console.WriteLine("--> {0}", e.StringItem);

            Match m = cmdReg.Match(e.StringItem);
            if (m.Success)
            {
                string cmd = m.Groups["cmd"].Value;
                string option = m.Groups["options"].Value;

                int idCount, chipAngle = 0, chipDepth = 0, chipWidth = 0;
                int[] ids = new int[2];
                List<string> values = new List<string>();
                var optType = OPTION_TYPE.NONE;

                // A leading '.' marks a sub-option such as GTDT[0] or STEP(+100). A leading '('
                // marks a comma-separated value list: "(1,D12.5)" gives the values "1" and
                // "D12.5".
                if (option != "")
                {
                    if (option[0] == '.')
                    {
                        // option is reassigned here and in the '(' branch, and SSPD, GTMP and ROT1
                        // parse this stripped text.
                        option = option.Substring(1);
                        optType = CheckOptionType(option, out idCount, out ids[0], out ids[1]);
                    }
                    else if (option[0] == '(')
                    {
                        option = option.Replace("(", "");
                        option = option.Replace(")", "");
                        string[] s = option.Split(',');
                        foreach (var i in s)
                        {
                            values.Add(i);
                        }
                        optType = OPTION_TYPE.VALUES;
                    }
                }

                // The comparison is case-sensitive even though cmdReg ignores case, so only
                // upper-case names reach a case. Any other name is answered with NACK.
                switch (cmd)
                {
                    case "STAT":
                        SendAck(cmd, getSTAT());
                        break;
                    case "DEQU":
                        // Bit 7 carries the rotation type: CW (1) reports 128 and CCW (0) reports
                        // 0.
                        SendAck(cmd, (rotate << 7).ToString());
                        break;
                    case "DRES":
                        SendAck(cmd, "+040000");
                        break;
                    case "DALN":
                        if (optType == OPTION_TYPE.GTDT)
                        {
                            // Only GTDT ids 0 and 14 are answered, each with a random angle below
                            // 360000.
                            if (ids[0] == 0)
                                SendAck(cmd, "+" + rnd.Next(360000));
                            else if (ids[0] == 14)
                                SendAck(cmd, "+" + rnd.Next(360000));
                        }
                        else if (optType == OPTION_TYPE.STDT)
                        {
                            SendAck(cmd);
                        }
                        else
                        {
                            Send(cmd, ResType.NACK);
                        }
                        break;
                    case "EVNT":
                        SendAck(cmd);
                        SendSTATEvent();
                        SendGPIOEvent();
                        break;
                    
                    case "INIT":
                        SendAck(cmd);
                        alarmCode = "0000";
                        // The two STAT events show the transition, the first with init 0 and the
                        // second with init 1.
                        init = 0;
                        SendSTATEvent();
                        init = 1;
                        SendSTATEvent();
                        break;                    
                    case "ORGN":
                        // Motion commands are refused with a CANCEL reply while a reported alarm
                        // is active.
                        if (CheckCancel(cmd)) return;

                        SendAck(cmd);
                        // org drops to 0 so the STAT event from SetMove(true) shows the origin as
                        // unset during the move, and the final event shows it as 1. The chip list
                        // is cleared together with aligned.
                        org = 0;
                        SetMove(true);
                        org = 1;
                        aligned = false;
                        SendGPIOEvent();
                        ChipInfo.Reset();
                        SetMove(false);
                        break;
                    case "RSTA":
                        SendAck(cmd);
                        alarmCode = "0000";
                        SetExec(true);
                        SetExec(false);
                        break;
                    case "SSPD":
                        SendAck(cmd);
                        // A failed parse sets spd to 0. The value indexes spdChar in getSTAT, so
                        // "5" reports '5' and "12" reports 'C'.
                        int.TryParse(option, out spd);
                        SetExec(true);
                        SetExec(false);
                        break;
                    case "CLMP":
                        if (CheckCancel(cmd)) return;
                        SendAck(cmd);
                        SetMove(true);
                        exist = true;
                        clamp = true;
                        SendGPIOEvent();
                        SetMove(false);
                        break;
                    case "UCLM":
                        if (CheckCancel(cmd)) return;
                        SendAck(cmd);
                        SetMove(true);
                        exist = false;
                        clamp = false;
                        aligned = false;
                        SendGPIOEvent();
                        ChipInfo.Reset();
                        SetMove(false);
                        break;
                    case "ALGN":
                        if (CheckCancel(cmd)) return;
                        // A values[1] such as "D12.5" sets dAngle to 12500, in thousandths of a
                        // degree; without a match, dAngle keeps its last value. With fewer than
                        // two values, ChipInfo picks a random notch angle, which is not copied
                        // into dAngle.
                        if (values.Count > 1)
                        {
                            Match angleMatch = Regex.Match(values[1], @"D(?<Angle>[\d\.]+)");
                            if (angleMatch.Success)
                            {                                
                                double.TryParse(angleMatch.Groups["Angle"].Value, out dAngle);
                                dAngle *= 1000;
                            }
                            ChipInfo.DoAlign((int)dAngle, false, withChipping);
                        }
                        else
                        {
                            ChipInfo.DoAlign(0, true, withChipping);
                        }
                        SendAck(cmd);
                        SetMove(true);
                        exist = true;
                        // GPIO is sent twice: first with only the wafer-present bit added, then
                        // with clamp and aligned set as well.
                        SendGPIOEvent();
                        clamp = true;
                        aligned = true;
                        SendGPIOEvent();
                        SetMove(false);
                        break;
                    case "SSIZ":
                        if (CheckCancel(cmd)) return;
                        SendAck(cmd);
                        break;
                    case "GTMP":
                        int id;
                        // A non-numeric option gives id 0, which returns random values with depth
                        // and width in -500..499. Any other id returns 0,0,0.
                        int.TryParse(option, out id);
                        if(id == 0)
                        {
                            chipAngle = rnd.Next(360000);
                            chipDepth = rnd.Next(1000) - 500;
                            chipWidth = rnd.Next(1000) - 500;
                        }
                        SendAck(cmd, string.Format("{0},{1},{2}", chipAngle, chipDepth, chipWidth));
                        break;
                    case "GERC":
                        chipDepth = rnd.Next(1000);
                        chipWidth = rnd.Next(1000);
                        SendAck(cmd, string.Format("{0}/{1}", chipDepth, chipWidth));
                        break;
                    case "PAUS":
                        SendAck(cmd);
                        SetExec(true);
                        mov = 2;
                        SendSTATEvent();
                        SetExec(false);
                        break;
                    case "STOP":
                        SendAck(cmd);
                        SetExec(true);
                        // A STOP during a move clears the origin flag. mov is then forced to 0,
                        // which also ends a PAUS state of 2.
                        if (mov == 1)
                        {
                            org = 0;
                        }
                        SetExec(false);
                        SetMove(false);
                        break;
                    case "WTDT":
                        SendAck(cmd);
                        break;
                    case "ROT1":
                        double step = 0;
                        bool err = false;
                        // For example, "STEP(+100)" matches as SubCmd STEP with Step +100. GPOS
                        // carries no step, so step stays 0.
                        Match mt = Regex.Match(option, @"(?<SubCmd>\w{4})\(?(?<Step>[+-]?[\d]+)?\)?");
                        if (mt.Success)
                        {
                            double.TryParse(mt.Groups["Step"].Value, out step);
                            switch (mt.Groups["SubCmd"].Value)
                            {
                                case "GPOS":
                                    // The reply is a sign plus nine digits: dAngle 12500 gives
                                    // "+000012500" and -500 gives "-000000500".
                                    SendAck("ROT1.GPOS", string.Format("{0}{1:D9}", dAngle < 0 ? "-" : "+", (int)Math.Abs(dAngle)));
                                    break;
                                case "STEP":
                                    SendAck("ROT1.STEP");
                                    SetMove(true);
                                    // STEP adds a relative amount to dAngle, while EXTD sets it
                                    // absolutely. Both work in the same units that ALGN stores.
                                    dAngle += step;
                                    SetMove(false);
                                    break;
                                case "EXTD":
                                    SendAck("ROT1.EXTD");
                                    SetMove(true);
                                    dAngle = step;
                                    SetMove(false);
                                    break;
                                default:
                                    err = true;
                                    break;
                            }
                        }
                        if (err) 
                        {
                            Send("ROT1." + mt.Groups["SubCmd"].Value, ResType.NACK);
                        }
                        break;

                    case "GNCN":
                        SendAck(cmd, ChipInfo.Count.ToString());
                        break;
                    case "GNCH":
                        err = false;
                        if(values.Count != 1) err = true;
                        else
                        {
                            int chipIndex;
                            // GetChipData is 1-based, so a values[0] of 1 reads the notch. A
                            // non-numeric or out-of-range index is answered with a CANCEL carrying
                            // code 0006.
                            if(int.TryParse(values[0], out chipIndex) && ChipInfo.GetChipData(chipIndex, out chipAngle, out chipDepth, out chipWidth))
                            {
                                // A sign is prefixed only to positive angles, since D6 already
                                // writes the minus of negative ones. For example, 45000, 1000 and
                                // 3000 give "+045000,00001000,00003000".
                                SendAck(cmd, string.Format("{0}{1:D6},{2:D8},{3:D8}", (chipAngle > 0 ? "+" : ""), chipAngle, chipDepth, chipWidth));
                            }
                            else
                            {
                                Send("GNCH:0006", ResType.CANCEL);
                            }
                        }
                        if (err) Send(cmd, ResType.NACK);
                        break;


                    default:
                        Send(cmd, ResType.NACK);
                        break;
                }
                Console.WriteLine();
            }
        }

        static OPTION_TYPE CheckOptionType(string option, out int idCount, out int id1, out int id2)
        {
            var opt = option.ToUpper();
            if (opt.Substring(0, 4) == "GTDT")
            {
                CheckIds(option, out idCount, out id1, out id2);
                return OPTION_TYPE.GTDT;
            }
            else if (opt.Substring(0, 4) == "STDT")
            {
                CheckIds(option, out idCount, out id1, out id2);
                return OPTION_TYPE.STDT;
            }
            idCount = id1 = id2 = 0;
            return OPTION_TYPE.OTHER;
        }

        static void CheckIds(string option, out int idCount, out int id1, out int id2)
        {
            // Two bracketed numbers are tried first, then one. "GTDT[3][5]" yields count 2 with
            // ids 3 and 5, "GTDT[14]" yields count 1 with id 14, and no brackets yields zeros.
            var m = Regex.Match(option, @".*\[(?<id1>\d+)\]\[(?<id2>\d+)\]");
            if (m.Success)
            {
                idCount = 2;
                int.TryParse(m.Groups["id1"].Value, out id1);
                int.TryParse(m.Groups["id2"].Value, out id2);
            }
            else
            {
                m = Regex.Match(option, @".*\[(?<id1>\d+)\]");
                if (m.Success)
                {
                    idCount = 1;
                    int.TryParse(m.Groups["id1"].Value, out id1);
                    id2 = 0;
                }
                else
                {
                    idCount = id1 = id2 = 0;
                }
            }
        }

        static bool CheckCancel(string cmd)
        {
            if (alarmCode != "0000" && alarmOccured)
            {
                Send(cmd, ResType.CANCEL);
                Console.WriteLine();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Each change of mov or exec is announced at once, so a command produces a STAT event
        /// before and after its simulated work.
        /// </summary>
        static void SetMove(bool moving)
        {
            mov = moving ? 1 : 0;
            SendSTATEvent();
        }

        static void SetExec(bool excuting)
        {
            exec = excuting ? 1 : 0;
            SendSTATEvent();
        }

        static string getSTAT()
        {
            // For example, init 1, org 1, exec 0, mov 0, spd 0 and no alarm give "11000/0000".
            return string.Format("{0}{1}{2}{3}{4}/{5}", init, org, exec, mov, spdChar[spd], alarmCode);
        }

        static void SendAck(string cmd)
        {
            Send(cmd + ":", ResType.ACK);
        }

        static void SendAck(string cmd, string option)
        {
            Send(cmd + string.Format(":{0}", option), ResType.ACK);
        }

        static void SendSTATEvent()
        {
            
            Send(string.Format("STAT:{0}", getSTAT()), ResType.EVENT);
            // The alarm becomes active only once a STAT carrying it has been sent, which is what
            // CheckCancel waits for.
            if (alarmCode != "0000") alarmOccured = true;
        }

        static void SendGPIOEvent()
        {
            int gpioGroup4 = 0;
            if(exist) gpioGroup4 |= 0b0100_0000;
            if(clamp) gpioGroup4 |= 0b0001_0000_0000;
            // aligned sets 0x480, which is two bits. With all three flags the group is 0x5C0, sent
            // as "000005C0" after zero-padding to eight hex digits.
            if(aligned) gpioGroup4 |= 0b0100_1000_0000;

            string gpio = "00000000" + gpioGroup4.ToString("X");
            gpio = gpio.Substring(gpio.Length - 8, 8);
            
            Send(string.Format("GPIO:00000000/{0}", gpio), ResType.EVENT);
        }

        static void Send(string res, ResType type)
        {
            // The first character comes from ResChar by ResType ordinal: an ACK of STAT becomes
            // "aALN1.STAT:...", and a NACK starts with 'n'.
            var s = string.Format("{0}ALN1.{1}", ResChar[(int)type], res);
            com.Send(s);
            Console.WriteLine("<-- {0}", s);
        }
    }
}
