using System.Collections.Generic;
using System.Linq;
using System.Text;
using System;

namespace GALVOTO.WELVAVIO.PMS
{
    /// <summary>
    /// Базовый класс сообщения, передаваемого PMS
    /// </summary>
    public class PmsEventArgs : EventArgs
    {
        /// <summary>
        /// Framed empty message: SOH, nine-digit UWS, 16-character header, STX, ETX, four hex
        /// checksum digits, EOT.
        /// </summary>
        public override string ToString()
        {
            return "" +
                '\x001' +       // SOH
                "000000000" +   // UWS
                "                " +   // HDR
                '\x002' +       // STX
                '\x003' +       // ETX
                "03B5" +        // CheckSum
                '\x004';        // EOT
        }
    }

    /// <summary>
    /// Класс сообщения, передаваемого PMS
    /// </summary>
    public class PmsMessage : PmsEventArgs
    {
        /// <summary>
        /// Состояние автомата приема строки
        /// </summary>
        internal enum RxState : int
        {
            WaitSOH = 0,    // Ждем символ начала строки
            WaitHDR,        // Ждем заголовок
            WaitSTX,        // Ждем STX
            WaitETX,        // Ждем ETX
            WaitEOT         // Ждем EOT
        }

        /// <summary>
        /// State of the character-by-character receiver driven by AddChar.
        /// </summary>
        private RxState rxstat;

        /// <summary>
        /// Заголовок
        /// </summary>
        protected StringBuilder header;

        /// <summary>
        /// Тело сообщения   
        /// </summary>
        protected StringBuilder body;

        /// <summary>
        /// Объект отославший сообщение
        /// </summary>
        protected object sender;

        /// <summary>
        /// Порядковый UWS
        /// </summary>
        protected int uws = 0;

        /// <summary>
        /// Флаг того, что строка расширенная, т.е. после STX стоит \x1C
        /// </summary>
        protected bool enhanced = false;

        /// <summary>
        /// Контрольная сумма символов сообщения
        /// </summary>
        private ushort csum;

        /// <summary>
        /// Контрольная сумма получнная из сообщения
        /// </summary>
        private char[] rxcs;

        /// <summary>
        /// Счетчик для символов сообщения
        /// </summary>
        private int cnt;

        /// <summary>
        /// Конструктор пустого сообщения
        /// </summary>
        public PmsMessage()
        {
            uws = 0;
            header = new StringBuilder(16);
            body = new StringBuilder(1024);
            rxcs = new char[5];
            rxstat = RxState.WaitSOH;
        }

        /// <summary>
        /// Конструктор сообщения по строке принятой из PMS
        /// </summary>
        /// <param name="msg">Строка принятая из PMS</param>
        public PmsMessage(string msg)
        {
            enhanced = false;
            string[] ss = msg.Split(new char[] { '\x001', '\x002', '\x003' });
            if ((ss[0].Length > 0 && ss.Length >= 2) || ss.Length >= 3)
            {
                if (ss[0].Length == 0)
                {
                    header = new StringBuilder(ss[1]);
                    body = new StringBuilder(ss[2]);
                }
                else
                {
                    header = new StringBuilder(ss[0]);
                    body = new StringBuilder(ss[1]);
                }
                if (header.Length > 9)
                {
                    // Throws FormatException if the first nine characters are not digits.
                    uws = Convert.ToInt32(header.ToString(0, 9));
                    header.Remove(0, 9);
                }
                if (body.Length > 0 && body[0] == '\x1C')
                {
                    enhanced = true;
                    body.Remove(0, 1);
                }
            }
        }

        /// <summary>
        /// Объект отославший сообщение
        /// </summary>
        public object Sender
        {
            get { return sender; }
            set { sender = value; }
        }

        /// <summary>
        /// Порядковый UWS
        /// </summary>
        public int Uws
        {
            get { return uws; }
            set { uws = value; }
        }

        /// <summary>
        /// Флаг расширенного сообщения
        /// </summary>
        public bool IsEnhanced
        {
            get { return enhanced; }
        }

        /// <summary>
        /// Проверка сообщения на ping
        /// </summary>
        public bool IsPing
        {
            // A ping is a message with UWS 0 and an empty body.
            get { return uws == 0 && body.Length == 0; }
        }

        /// <summary>
        /// Доступ к заголовку
        /// </summary>
        public StringBuilder Header
        {
            get { return header; }
        }

        /// <summary>
        /// Доступ к содержимому
        /// </summary>
        public StringBuilder Body
        {
            get { return body; }
        }
        /// <summary>
        /// Длина записи с учетом служебных символов
        /// </summary>
        public int Length
        {
            get
            {
                // Counts SOH, the nine UWS digits, STX plus ETX (with 0x1C when enhanced), and
                // four checksum digits, but not EOT. Example: a 16-character header and
                // 10-character body, not enhanced, give 16+10+1+9+3+4 = 43.
                return (header.Length + body.Length + 1 +
                        9 + ((enhanced) ? 4 : 3) + 4);
            }
        }

        /// <summary>
        /// Добавляем символ в строку
        /// </summary>
        /// <param name="ch">Символ для добавления в строку</param>
        /// <returns>true если закончено формирование сообщения, false если сообщение не закончено</returns>
        public bool AddChar(char ch)
        {
            if (ch == '\x001') rxstat = RxState.WaitSOH;
            switch (rxstat)
            {
                case RxState.WaitSOH:
                    if (ch == '\x001')
                    {
                        rxstat = RxState.WaitHDR;
                        header.Length = 0;
                        uws = 0;
                        cnt = 0;
                        csum = 0;
                        enhanced = false;
                    }
                    break;
                case RxState.WaitHDR:
                    csum += (byte)ch;
                    // Of the nine UWS characters only digits are kept, though every character
                    // counts toward the nine and the checksum.
                    if (Char.IsDigit(ch))
                        header.Append(ch);
                    cnt++;
                    if (cnt == 9)
                    {
                        rxstat = RxState.WaitSTX;
                        if (header.Length > 0)
                        {
                            try
                            {
                                uws = System.Convert.ToInt32(header.ToString());
                            }
                            catch
                            {
                                GALVOTO.WELVAVIO.Utilities.Log.Line(1, "Invalid uws field: {0}", header);
                            }
                        }
                        header.Length = 0;
                    }
                    break;
                case RxState.WaitSTX:
                    csum += (byte)ch;
                    // Header characters are collected until 16 are held; the next character must
                    // be STX, or the frame is dropped.
                    if (header.Length == 16)
                    {
                        if (ch == '\x002')
                        {
                            rxstat = RxState.WaitETX;
                            body.Length = 0;
                        }
                        else
                        {
                            GALVOTO.WELVAVIO.Utilities.Log.Line(1, "Wrong PMS header: {0}", header);
                            rxstat = RxState.WaitSOH;
                        }
                    }
                    else
                        header.Append(ch);
                    break;
                case RxState.WaitETX:
                    csum += (byte)ch;
                    if (ch == '\x0003')
                    {
                        rxstat = RxState.WaitEOT;
                        cnt = 0;
                    }
                    else if (body.Length == 0 && ch == '\x1C')
                        enhanced = true;
                    else
                        body.Append(ch);
                    break;
                case RxState.WaitEOT:
                    if (cnt < 4)
                        rxcs[cnt] = ch;
                    cnt++;
                    if (ch == '\x004')
                    {
                        // Only exactly four checksum characters are compared; any other count
                        // still ends the message with no check.
                        if (cnt == 4)
                        {
                            rxcs[cnt] = '\0';
                            if (csum.ToString("X4") != rxcs.ToString())
                                GALVOTO.WELVAVIO.Utilities.Log.Line(1, "PMS Message has check sum error! Expected: {0} received: {1}", csum.ToString("X4"), rxcs.ToString());
                        }
                        // A checksum mismatch is only logged; the message is still reported
                        // complete.
                        return true;
                    }
                    break;
                default:
                    GALVOTO.WELVAVIO.Utilities.Log.Line(1, "Invalid rxstate: {0}", rxstat);
                    rxstat = RxState.WaitSOH;
                    break;
            }
            return false;
        }

        /// <summary>
        /// Содержимое сообщения
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // The header is truncated to 16 characters in place, so ToString changes the stored
            // header.
            if (header.Length > 16)
                header.Length = 16;
            string strmsg;
            if (enhanced)
                strmsg = string.Format("{0,9}{1,-16}\x002\x001C{2}\x003", uws.ToString("000000000"), header, body);
            else
                strmsg = string.Format("{0,9}{1,-16}\x002{2}\x003", uws.ToString("000000000"), header, body);
            ushort cs = 0;
            // The checksum is summed over code page 1251 bytes, so non-ASCII text adds its
            // single-byte value.
            byte[] bs = Encoding.GetEncoding(1251).GetBytes(strmsg);
            foreach (byte b in bs)
                cs += b;
            return '\x001' + strmsg + cs.ToString("X4") + '\x004';
        }
    }

    /// <summary>
    /// Класс расширенного сообщения PMS
    /// </summary>
    public class EnhancedPmsMessage : PmsMessage
    {
        /// <summary>
        /// Размер поля "Последовательность" - int 2
        /// </summary>
        protected int seq;

        // Список полей. Каждый раз когда срабатывает set заколбачивается все поле
        protected string[] fld;

        /// <summary>
        /// Конструктор пустого сообщения
        /// </summary>
        public EnhancedPmsMessage() { seq = 1; enhanced = true; }

        /// <summary>
        /// Конструктор сообщения
        /// </summary>
        /// <param name="u">UWS</param>
        /// <param name="h">Заголовок</param>
        /// <param name="s">Порядковый номер</param>
        /// <param name="fields">Список полей</param>
        public EnhancedPmsMessage(int u, string h, int s, string[] fields)
        {
            uws = u;
            header.Length = 0;
            header.Append(h);
            seq = s;
            enhanced = true;
            fld = fields;
        }

        /// <summary>
        /// Конструктор сообщения из строки принятой с PMS
        /// </summary>
        /// <param name="msg">Строка принятая с PMS</param>
        public EnhancedPmsMessage(string msg) : base(msg)
        {
            seq = 1;
            if (enhanced)
            {
                fld = body.ToString().Split(new char[] { '\x1C' });
                if (fld.Length > 1)
                {
                    // Parses "NN rest": the first two characters are the sequence and the
                    // separator after them is skipped. On failure both are left as they were.
                    try { Seq = System.Convert.ToInt32(fld[0].Substring(0, 2)); fld[0] = fld[0].Substring(3); } catch { }
                }
            }
        }

        /// <summary>
        /// Конструктор сообщения из строки принятой с PMS
        /// </summary>
        /// <param name="msg">Строка принятая с PMS</param>
        public EnhancedPmsMessage(PmsMessage msg)
        {
            uws = msg.Uws;
            seq = 1;
            enhanced = true;
            // Shares the source message's header and body builders, so changes through either
            // object are seen by both.
            header = msg.Header;
            body = msg.Body;

            fld = body.ToString().Split(new char[] { '\x1C' });
            if (fld.Length > 1)
            {
                try
                {
                    Seq = System.Convert.ToInt32(fld[0].Substring(0, 2));
                    fld[0] = fld[0].Substring(3);
                }
                catch { }
            }

        }

        /// <summary>
        /// Порядковый номер
        /// </summary>
        public int Seq
        {
            get { return seq; }
            set
            {
                seq = value;
                // Sequence values outside 1..99 fall back to 1, keeping it two digits.
                if (seq < 1 || seq > 99)
                    seq = 1;
            }
        }

        /// <summary>
        /// Доступ к порядковому номеру из заголовка
        /// </summary>
        public int SavedSeq
        {
            get
            {
                // Header characters 14-15 hold the sequence saved by SaveSequence.
                return int.Parse(header.ToString().Substring(14, 2));
            }
        }

        /// <summary>
        /// Проверка сообщеня на версиионный запрос
        /// </summary>
        public bool IsVersionRequest
        {
            get
            {
                // These checks throw when fld is null, which happens when a string-built message
                // was not enhanced.
                return fld[0] == "FO_FI_VERSION";
            }
        }

        /// <summary>
        /// Проверка сообщения на версионный ответ
        /// </summary>
        public bool IsVersionResponse
        {
            get
            {
                return fld[0] == "FO_87_VERSION";
            }
        }

        /// <summary>
        /// Проверка сообщения на сообщение о платеже
        /// </summary>
        public bool IsPayment
        {
            get
            {
                return fld[0] == "IFC_CHG_PST" && fld.Length > 3;
            }
        }

        /// <summary>
        /// Проверка сообщения на сообщение о проводке
        /// </summary>
        public bool IsPosting
        {
            get
            {
                return IsPayment || fld[0] == "FO_FI_FINAL_TENDER" || fld[0] == "FO_87_DONE";
            }
        }

        /// <summary>
        /// Проверка сообщения на окончании расчета
        /// </summary>
        public bool IsFinalTender
        {
            get
            {
                return fld[0] == "FO_FI_FINAL_TENDER";
            }
        }

        /// <summary>
        /// Список полей сообщения
        /// </summary>
        public string[] Fields
        {
            get { return fld; }
            set { fld = value; }
        }

        /// <summary>
        /// Доступ к номеру канала сообщения (сервисной информации)
        /// </summary>
        public int Channel
        {
            // Header characters 12-13 hold the channel. Reading it blanks those characters, so a
            // second read returns 0.
            get
            {
                if (header.Length < 16)
                    return 0;
                int chan = 0;
                try
                {
                    chan = System.Convert.ToInt32(header.ToString().Substring(12, 2));
                }
                catch { }
                header[12] = ' ';
                header[13] = ' ';
                return chan;
            }
            set
            {
                if (header.Length < 16)
                    return;
                else
                {
                    string str = value.ToString("00");
                    header[12] = str[0];
                    header[13] = str[1];
                }
            }
        }

        /// <summary>
        /// Сохранить порядковый номер в заголовке
        /// </summary>
        public void SaveSequence()
        {
            if (header.Length >= 16)
            {
                string s = seq.ToString("00");
                header[14] = s[0];
                header[15] = s[1];
            }
        }

        /// <summary>
        /// Восстановить порядковый номер из заголовка
        /// </summary>
        public void RestoreSequence()
        {
            if (header.Length >= 16)
            {
                try
                {
                    Seq = System.Convert.ToInt32(header.ToString().Substring(14, 2));
                }
                catch { }
                header[14] = ' ';
                header[15] = ' ';
            }
        }

        /// <summary>
        /// Текстовое представление сообщения
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // The body is rebuilt from seq and the fields on every call, so direct edits to Body
            // are discarded.
            body.Length = 0;
            body.Append(seq.ToString("00") + " " + string.Join("\x1c", fld));
            return base.ToString();
        }
    }
}
