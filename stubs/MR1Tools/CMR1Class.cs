// Stand-in for the card reader's ActiveX driver MR1Tools.CMR1Class; no reader or driver is here.
// The card lying on the reader at a port is the file card_<port>.txt (e.g. card_COM3.txt) in the
// working directory, of name=value lines: uid, user, account, group, pricelist, depts, object,
// cardtype and balance (in cents). Results are the reader's codes that KaufmannMR1 maps.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace MR1Tools
{
    public class CMR1Class
    {
        private static readonly Dictionary<int, string> Texts = new Dictionary<int, string>
        {
            { 4, "Transmission impossible: port not open" },
            { 7, "Cannot open port" },
            { 22, "No tag in proximity" },
            { 24, "Tag could not be written: wrong uid" },
            { 281, "Command unknown" }
        };

        private readonly byte[] _data = new byte[32];
        private string _port;
        private int _lastError;

        /// <summary>Command code for the next Transceive.</summary>
        public int F { get; set; }

        /// <summary>Length of the last reply.</summary>
        public int L { get; private set; }

        public int PortOpen(string port)
        {
            if (!Regex.IsMatch(port, @"^COM\d+$")) return Fail(7);
            _port = port;
            return 0;
        }

        public int PortClose()
        {
            _port = null;
            return 0;
        }

        public int GetDataByte(int index)
        {
            return _data[index];
        }

        public void SetDataByte(int value, int index)
        {
            _data[index] = (byte)value;
        }

        public void ErrorText_VB(ref string text)
        {
            text = Texts[_lastError];
        }

        /// <summary>
        /// 40: uid (4 bytes); 48: record (0-3 uid, 4-7 user, 8-11 account, 12 group, 13 price list,
        /// 14 departments, 17-18 object, 19 card type); 49: uid and balance (8 bytes); 50: changes
        /// the balance by request bytes 0-3 uid, 4 flag (1 tops up, 0 debits), 5-8 amount.
        /// </summary>
        public int Transceive()
        {
            L = 0;
            if (_port == null) return Fail(4);
            string file = "card_" + _port + ".txt";
            if (!File.Exists(file)) return Fail(22);
            Dictionary<string, int> card = File.ReadAllLines(file).Where(line => line.Contains("="))
                .ToDictionary(line => line.Split('=')[0].Trim(), line => int.Parse(line.Split('=')[1]));
            switch (F)
            {
                case 40:
                    Put(0, card["uid"], 4);
                    L = 4;
                    return 0;
                case 48:
                    Array.Clear(_data, 0, _data.Length);
                    Put(0, card["uid"], 4);
                    Put(4, card["user"], 4);
                    Put(8, card["account"], 4);
                    Put(12, card["group"], 1);
                    Put(13, card["pricelist"], 1);
                    Put(14, card["depts"], 1);
                    Put(17, card["object"], 2);
                    Put(19, card["cardtype"], 1);
                    L = 20;
                    return 0;
                case 49:
                    Put(0, card["uid"], 4);
                    Put(4, card["balance"], 4);
                    L = 8;
                    return 0;
                case 50:
                    if (BitConverter.ToInt32(_data, 0) != card["uid"]) return Fail(24);
                    int amount = BitConverter.ToInt32(_data, 5);
                    card["balance"] += _data[4] == 1 ? amount : -amount;
                    File.WriteAllLines(file, card.Select(pair => pair.Key + "=" + pair.Value));
                    return 0;
                default:
                    return Fail(281);
            }
        }

        private void Put(int index, int value, int length)
        {
            Array.Copy(BitConverter.GetBytes(value), 0, _data, index, length);
        }

        private int Fail(int code)
        {
            _lastError = code;
            return code;
        }
    }
}
