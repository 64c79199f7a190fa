// Example: reads the card on the reader at a COM port and, given an amount in cents, tops it up
// (positive) or debits it (negative). Usage: Example.exe <port number> [cents] [--uid]
using System;
using IKaufmannActiveXLeser;

namespace Example
{
    /// <summary>
    /// Exits with 2 when no port is given, 1 when any reader step fails, and 0 only when every
    /// step, including closing, returns OK.
    /// </summary>
    internal static class Program
    {
        private static KaufmannMR1 _reader;

        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Usage: Example.exe <port number> [cents] [--uid]");
                return 2;
            }
            // IndexOf is -1 when the flag is absent and 0 when it stands in the port's place, so
            // only a --uid after the port turns on the uid-only mode.
            _reader = new KaufmannMR1(args[0], Array.IndexOf(args, "--uid") > 0);
            // TryParse leaves cents at 0 when there is no second argument or it is no number, so
            // "Example.exe 3 --uid" only reads the card.
            int.TryParse(args.Length > 1 ? args[1] : null, out int cents);
            if (!Ok(_reader.OpenReader()) || !Ok(_reader.Poll()) || !Ok(_reader.ReadChipInfo())) return 1;
            Console.WriteLine($"Uid {_reader.ChipUid}, user {_reader.UserNumber}, account {_reader.AccountNumber}, " +
                $"group {_reader.UserGroup}, price list {_reader.PriceList}, departments {_reader.Depts}, " +
                $"object {_reader.ObjectNumber}, card type {_reader.CardType}");
            Console.WriteLine($"Balance {_reader.ChipValue} EUR");
            Console.WriteLine(_reader.GetUebergabeString());
            if (cents != 0)
            {
                // A negative amount becomes its magnitude with the top-up flag false, so -300
                // debits 300 cents; ReadValue then refreshes ChipValue for the new balance.
                if (!Ok(_reader.WriteValue(Math.Abs(cents), cents > 0, _reader.ChipUid)) || !Ok(_reader.ReadValue())) return 1;
                Console.WriteLine($"New balance {_reader.ChipValue} EUR");
            }
            return Ok(_reader.CloseReader()) ? 0 : 1;
        }

        /// <summary>
        /// Any result other than OK prints its name with the reader's ErrorText.
        /// </summary>
        private static bool Ok(Mr1ErrorResults result)
        {
            if (result == Mr1ErrorResults.OK) return true;
            Console.WriteLine($"{result}: {_reader.ErrorText}");
            return false;
        }
    }
}
