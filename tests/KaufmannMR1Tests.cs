/*
 * Exercises KaufmannMR1 against card files: each test writes card_COM<port>.txt with a known
 * record through OpenOnCard, opens the reader on that port and checks the results, values and
 * strings it reports. Every test uses a port of its own so that card files don't mix, and xUnit
 * calls Dispose after each test to delete every card_COM*.txt in the working directory. Writes
 * change the balance in the file, so later reads in the same test see the new value.
 */
using System;
using System.IO;
using IKaufmannActiveXLeser;
using Xunit;

namespace IKaufmannActiveXLeser.Tests
{
    /// <summary>
    /// Drives KaufmannMR1 through the stand-in reader, each test on a port of its own.
    /// </summary>
    public class KaufmannMR1Tests : IDisposable
    {
        /// <summary>
        /// Uid written into every card and passed to CheckUID and WriteValue.
        /// </summary>
        private const int Uid = 305419896;

        /// <summary>
        /// Writes a card with user 999, account 4711, group 1, price list 2, departments 3, object
        /// 258, card type 5 and a balance of 555 cents, then asserts that OpenReader succeeds so
        /// the tests start with an open reader.
        /// </summary>
        private static KaufmannMR1 OpenOnCard(string port, bool onlyUID = false, int uid = Uid)
        {
            File.WriteAllText("card_COM" + port + ".txt",
                $"uid={uid}\nuser=999\naccount=4711\ngroup=1\npricelist=2\ndepts=3\nobject=258\ncardtype=5\nbalance=555\n");
            KaufmannMR1 reader = new KaufmannMR1(port, onlyUID);
            Assert.Equal(Mr1ErrorResults.OK, reader.OpenReader());
            return reader;
        }

        public void Dispose()
        {
            foreach (string file in Directory.GetFiles(".", "card_COM*.txt")) File.Delete(file);
        }

        [Fact]
        public void OpenAndCloseReader()
        {
            KaufmannMR1 reader = OpenOnCard("11");
            Assert.True(reader.IsReaderOpen);
            Assert.Equal(Mr1ErrorResults.OK, reader.ReadChipInfo());
            Assert.Equal(Mr1ErrorResults.OK, reader.CloseReader());
            Assert.False(reader.IsReaderOpen);
            // CloseReader resets the values read from the card to 0.
            Assert.Equal(0, reader.ChipUid);
            Assert.Equal(0, reader.UserNumber);
            Assert.Equal(0, reader.ChipValueRow);
        }

        [Fact]
        public void PollReadsUidAndCheckUIDComparesIt()
        {
            KaufmannMR1 reader = OpenOnCard("12");
            Assert.Equal(Mr1ErrorResults.OK, reader.Poll());
            Assert.Equal(Uid, reader.PollUid);
            Assert.Equal(Uid, reader.ChipUid);
            Assert.True(reader.CheckUID(Uid));
            Assert.False(reader.CheckUID(Uid + 1));
        }

        [Fact]
        public void ReadChipInfoFillsRecordOrOnlyUid()
        {
            KaufmannMR1 reader = OpenOnCard("13");
            Assert.Equal(Mr1ErrorResults.OK, reader.ReadChipInfo());
            // ReadChipInfo fills the balance as well, so ChipValueRow is 555 without a separate
            // ReadValue.
            Assert.Equal(new[] { Uid, 999, 4711, 1, 2, 3, 258, 5, 555 },
                new[] { reader.ChipUid, reader.UserNumber, reader.AccountNumber, reader.UserGroup, reader.PriceList,
                    reader.Depts, reader.ObjectNumber, reader.CardType, reader.ChipValueRow });

            KaufmannMR1 uidReader = OpenOnCard("14", true);
            Assert.Equal(Mr1ErrorResults.OK, uidReader.ReadChipInfo());
            Assert.Equal(Uid, uidReader.ChipUid);
            // In uid-only mode UserNumber takes the uid.
            Assert.Equal(Uid, uidReader.UserNumber);
        }

        [Fact]
        public void ReadValueGivesBalanceInEuro()
        {
            KaufmannMR1 reader = OpenOnCard("15");
            Assert.Equal(Mr1ErrorResults.OK, reader.ReadValue());
            // ChipValue is the balance in cents divided by 100: 555 gives 5.55.
            Assert.Equal(5.55, reader.ChipValue);
        }

        [Fact]
        public void WriteValueTopsUpThenDebitsAndLogs()
        {
            KaufmannMR1 reader = OpenOnCard("16");
            Assert.Equal(Mr1ErrorResults.OK, reader.WriteValue(250, true, Uid));
            Assert.Equal(Mr1ErrorResults.OK, reader.ReadValue());
            // 555 plus 250 gives 805.
            Assert.Equal(805, reader.ChipValueRow);
            Assert.Equal(Mr1ErrorResults.OK, reader.WriteValue(301, false, Uid));
            Assert.Equal(Mr1ErrorResults.OK, reader.ReadValue());
            // 805 minus 301 gives 504.
            Assert.Equal(504, reader.ChipValueRow);
            // Each write is appended to a log at a fixed path, with Aufwerten 0 for a debit.
            Assert.Contains($"WriteValue : ID: {Uid} WertVeränderung: 301 Aufwerten: 0",
                File.ReadAllText(@"C:\mfserver\chiplogKaufmann.log"));
        }

        [Fact]
        public void CheckSnrComparesUserNumber()
        {
            KaufmannMR1 reader = OpenOnCard("17");
            Assert.Equal(Mr1ErrorResults.OK, reader.ReadChipInfo());
            Assert.True(reader.CheckSnr(999));
            Assert.False(reader.CheckSnr(998));
            // CheckSnr reads the card again instead of using the cached UserNumber: without the
            // file it is false, and after the user changes to 998 only 998 matches.
            string card = File.ReadAllText("card_COM17.txt");
            File.Delete("card_COM17.txt");
            Assert.False(reader.CheckSnr(999));
            File.WriteAllText("card_COM17.txt", card.Replace("user=999", "user=998"));
            Assert.False(reader.CheckSnr(999));
            Assert.True(reader.CheckSnr(998));
        }

        [Fact]
        public void UebergabeStringHoldsTheCard()
        {
            KaufmannMR1 reader = OpenOnCard("18");
            Assert.Equal(Mr1ErrorResults.OK, reader.ReadChipInfo());
            // Fields are separated by "|"; user 999 is padded to 20 characters, departments, group
            // and price list take 3 digits each, the user again takes 18 digits and the balance 9.
            Assert.Equal("1|999               |003|001|002|000000000000000999|000000555|999999999||0",
                reader.GetUebergabeString());

            // Uid -2 appears as the unsigned 4294967294, and in uid-only mode group, price list,
            // departments and balance stay 0.
            KaufmannMR1 uidReader = OpenOnCard("22", true, -2);
            Assert.Equal(Mr1ErrorResults.OK, uidReader.ReadChipInfo());
            Assert.Equal("1|4294967294        |000|000|000|000000004294967294|000000000|999999999||0",
                uidReader.GetUebergabeString());
        }

        [Fact]
        public void WrongPortOrNoCardFails()
        {
            KaufmannMR1 reader = new KaufmannMR1("X", false);
            // A port that does not open gives CannotOpenPort, sets ErrorText and leaves the reader
            // closed.
            Assert.Equal(Mr1ErrorResults.CannotOpenPort, reader.OpenReader());
            Assert.NotEmpty(reader.ErrorText);
            Assert.False(reader.IsReaderOpen);

            // Port 19 has no card file, so opening succeeds but Poll finds no tag and CheckUID is
            // false.
            KaufmannMR1 empty = new KaufmannMR1("19", false);
            Assert.Equal(Mr1ErrorResults.OK, empty.OpenReader());
            Assert.Equal(Mr1ErrorResults.NotTagInProximity, empty.Poll());
            Assert.NotEmpty(empty.ErrorText);
            Assert.False(empty.CheckUID(Uid));
        }

        [Fact]
        public void WriteValueWithForeignUidChangesNothing()
        {
            KaufmannMR1 reader = OpenOnCard("20");
            // A uid that differs from the card's is refused, and the balance stays at 555.
            Assert.Equal(Mr1ErrorResults.TagCouldNotBeWritten, reader.WriteValue(100, true, Uid + 1));
            Assert.Equal(Mr1ErrorResults.OK, reader.ReadValue());
            Assert.Equal(555, reader.ChipValueRow);
        }

        [Fact]
        public void ReaderCallAfterCloseGivesExceptionOccurs()
        {
            KaufmannMR1 reader = OpenOnCard("21", true);
            Assert.Equal(Mr1ErrorResults.OK, reader.CloseReader());
            // After closing, reader calls return ExceptionOccurs and keep the exception in
            // IfExecption instead of throwing.
            Assert.Equal(Mr1ErrorResults.ExceptionOccurs, reader.Poll());
            Assert.Equal(Mr1ErrorResults.ExceptionOccurs, reader.ReadChipInfo());
            Assert.NotNull(reader.IfExecption);
        }
    }
}
