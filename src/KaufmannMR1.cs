using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.IO;


namespace IKaufmannActiveXLeser
{
    /// <summary>
    /// Enumeration zur handhabung und überprüfung der Rückgabewerte im Core
    /// </summary>
    public enum Mr1ErrorResults
    {
        OK,
        TelegrammTimeout,
        TelegramCorrupted,
        TelegramFrameError,
        TransmissionImpossible,
        CannotClosePort,
        PortBusy,
        CannotOpenPort,
        CannotSetupPort,
        BufferOverrun,
        ReaderError,
        NotTagInProximity,
        TagCouldNotBeRead,
        TagCouldNotBeWritten,
        CommandError,
        CommandUnknown,
        ExceptionOccurs
    }

    /// <summary>
    /// Klasse für die Kaufmann Schnittstelle. 
    /// </summary>
    public class KaufmannMR1
    {
		/// <summary>
        /// Auslesen der Exception
		/// </summary>
		public Exception IfExecption
        {
			get { return _ifExecption; }
		}
		/// <summary>
        /// Auslesen Fehlertext
		/// </summary>
		public string ErrorText
        {
			get { return _errorText; }
		}
		/// <summary>
        /// Auslesen ist der Leser geöffnet
		/// </summary>
        public bool IsReaderOpen
        {
			get { return _isReaderOpen; }
		}
		/// <summary>
        /// Auslesen/setzen Pollwert
		/// </summary>
        public int PollUid
        {
			get { return _pollUid; }
			set { _pollUid = value; }
		}
		/// <summary>
        /// Auslesen Chip UID
		/// </summary>
        public int ChipUid
        {
			get { return _chipUid; }
		}
		/// <summary>
        /// Auslesen UserNummer
		/// </summary>
        public int UserNumber
        {
			get { return _userNumber; }
		}
		/// <summary>
        /// Auslesen Kontonummer
		/// </summary>
        public int AccountNumber
        {
			get { return _accountNumber; }
		}
		/// <summary>
        /// Auslesen Preisliste
		/// </summary>
        public int PriceList
        {
			get { return _priceList; }
		}
		/// <summary>
        /// Auslesen Usergroup
		/// </summary>
        public int UserGroup
        {
			get { return _userGroup; }
		}
		/// <summary>
        /// Auslesen Bereichsnummer
		/// </summary>
        public int Depts
        {
			get { return _depts; }
		}
		/// <summary>
        /// Auslesen Objektnummer
		/// </summary>
        public int ObjectNumber
        {
			get { return _objectNumber; }
		}

		/// <summary>
        /// Auslesen Kartentyp
		/// </summary>
        public int CardType
        {
			get { return _cardType; }
		}
		/// <summary>
        /// setzen/auslesen Chipstand
		/// </summary>
        public int ChipValueRow
        {
			get { return _chipValueRow; }
			set { _chipValueRow = value; }
		}
		/// <summary>
        /// Chipstand Eurowert 
		/// </summary>
        public double ChipValue
        {
            get
            {
                // The card stores the balance in cents, so a raw value of 555 becomes 5.55;
                // rounding to three places keeps the double from showing binary noise.
                return Math.Round(Convert.ToDouble(_chipValueRow) / 100.000, 3);
            }
		}
		
		private int _depts;
		// lokale Variablen
		
		private MR1Tools.CMR1Class _mr1;
		
		private string _serialCom = "COM1";
		private string dl = "|";
		private Exception _ifExecption = null;
		private string _errorText = String.Empty;
		private bool _isReaderOpen = false;
		private int _pollUid = 0;
		private bool _readOnlyUID = false;
		
		// chipvariaben
		private int _chipUid = 0;
		private int _userNumber = 0;
		private int _accountNumber = 0;
		private int _priceList = 0;
		private int _userGroup = 0;
		private int _objectNumber = 0;
		private int _cardType = 0;
		private int _chipValueRow = 0;
		
		/// <summary>
        /// Konstruktor der Klasse KaufmannMR1
		/// </summary>
		/// <param name="com">COM Port</param>
		/// <param name="onlyUID">Soll nur die UID gelesen werden</param>
        public KaufmannMR1(string com, bool onlyUID)
        {
			try{
				_readOnlyUID = onlyUID;
				_mr1 = new MR1Tools.CMR1Class();
				_ifExecption = null;
				// The caller passes only the port number, so "3" becomes "COM3".
				_serialCom = "COM" + com;
			}catch(Exception ex){
				// On failure the error is shown to the user and _mr1 stays null, so later calls
				// return ExceptionOccurs.
				MessageBox.Show("Fehler bei Konstruktor Kaufmann: " + ex.Message);
			}
		}
		
		/// <summary>
        /// Überprüfung SerienNummerVergleich
		/// </summary>
		/// <param name="snr">Seriennummer</param>
		/// <returns>true wenn Seriennummer gleich ist sonst false</returns>
		public bool CheckSnr(int snr){
			try{
				// ReadChipInfo reads the card again, so a removed or replaced card does not match
				// the user number of an earlier read.
				if(ReadChipInfo() == Mr1ErrorResults.OK && _userNumber == snr){
					return true;
				}else{
					return false;
				}
			}catch(Exception){
				return false;
			}			
		}
		
		/// <summary>
        /// Erstellen des Übergabestrings für die Weiterverarbeitung
		/// Beispiel:
		///  1 |                   999 |999 |001 |001 |000000000000000555 |
		/// 165 |000000000 |999999999 |          |0 
		/// Bedeutung von Links nach Rechts
		/// 165 = ChipStatus aufbau der Ziffern 1-62 
		/// deutsch: Ziffer 1= ChipConfig 1 oder 0
		/// deutsch: Ziffer 2-62 Fehlerstatus bedeutung 1= Fehler
		/// 	//E.	System.Byte 						_
		/// 	//E01	noch nicht bestimmt					_
		/// 	//E02	noch nicht bestimmt					_
		/// 	//E03	noch nicht bestimmt					_
		/// 	//E04	noch nicht bestimmt					_
		/// 	//E05	noch nicht bestimmt					_
		/// 	//E06	noch nicht bestimmt					_
		/// 	//E07	noch nicht bestimmt					_
		/// 	//E08	CustomerNumber 		Ziffer 2-9		_  
		/// 	//E09	AccountNumber		Ziffer 10-17		_ 
		/// 	//E10	User Group			Ziffer 18		_
		/// 	//E1	Price List			Ziffer 19		_  
		/// 	//E12	Departments					_
		/// 	//E13	noch nicht bestimmt					_
		/// 	//E14	Object Number				_
		/// 	//E15	noch nicht bestimmt					_
		/// 	//E16	noch nicht bestimmt		
		/// 	//E17	noch nicht bestimmt		
		/// 	//E18	Customer Serial Number (n.b.)				
		/// 	//E19	Card Issue Number 	(VM-Card)			
		/// 	//E20	MifareGap			(n.b.)	
		/// 	//E21	Cashless total		xxx,xx Euro		
		/// 	//E22	Available Cashless Credits				
		/// 	//E23	User Name (n.b.)					
		/// 	//E24	Card Used At		(n.b.)				
		/// 	//E25	Using Timer			(n.b.)				
		/// 	//E26	Already Used Isolog		(n.b.)			
		/// 	//E27	unbestimmt (Wäschechip)				_
		/// 	//E28	__unbestimmt
		/// 	//E29	_unbestimmt
		/// 	//E30	unbestimmt (Wäschechip)				_  
		/// 	//E31	unbestimmt (Wäschechip)				_  
		/// 	//E32	unbestimmt (Wäschechip)				_    
		/// 	//E33	unbestimmt (Wäschechip)				_    
		/// 	//E34	unbestimmt (Wäschechip)				_  
		/// 	//E35	unbestimmt (Wäschechip)				_    
		/// 	//E36	Object Number				_
		/// 	//E37	Card Type			Ziffer 54-55
		/// 	//E38	Customer First Name (n.b.)			
		/// 	//E39	Customer Last Name	(n.b.)			
		/// 	//E40	Customer Date Of Birth (n.b.)			
		/// 	//E41	Custom	er Sex (n.b.)
		/// 	//E42	Cutomer Street (n.b.)
		/// 	//E43	Customer House Number (n.b.)
		/// 	//E44	Customer Zip Code (n.b.)
		/// 	//E45	Customer City (n.b.)
		/// 	//E46	Bank Account Name (n.b.)			_
		/// 	//E47	Bank Code (n.b.)					_
		/// 	//E48	Bank Account Number (n.b.)			_	
		/// 	//E49	Cash Pack Type (n.b.)				_
		/// 	//E50	Start A Cash-Pack Device (n.b.)		_
		/// 	//E51	Cash-Pack Received Tile Number (n.b.)			_
		/// 	//E52	Program Object Type (n.b.)			_
		/// 	//E53	Manufacturer Line Number (n.b.)	_
		/// 	//E54	Serial Number 		Ziffer 73-84		_
		/// 	//E55	unbestimmt  (Wäschechip)		_
		/// 	//E56	unbestimmt  (Wäschechip)		_
		/// 	//E57	unbestimmt  (Wäschechip)		_
		/// 	//E58	unbestimmt  (Wäschechip)		_
		/// 	//E59	unbestimmt  (Wäschechip)		_
		/// 	//E60	unbestimmt  (Wäschechip)		_
		/// 	//E61	unbestimmt  (Wäschechip)		_
		/// 	//E62	unbestimmt  (Wäschechip)		_
		/// 
		/// 
		/// 0 = Chipstatus 1= Werden auf dem Chip Daten zum Skipass gespeichert z.B. UID, Chipuid, CActnumber, CPricelist Cusergroup 0=Nein 1 = Ja 
		/// 999				= CustomerNumber
		/// 999				= Accountnumber	
		/// 001				= Usergroup
		/// 001				= Pricelist
		/// 000000000000000555 = Customer-Serial-Number Nummer
		/// 000000555 = Chipstand Betrag 5,55 Euro 
		/// Skipass = 0?
		/// Erstelllungsdatum = leer
		/// Prüfsumme			= 0
		/// </summary>
		/// <returns></returns>
		public string GetUebergabeString()
		{
			int iSkipass = 0;
			// 1 = Closed Chip   Skipass
			
			if(_userNumber != 0){
				iSkipass = 1;
			}else{
				iSkipass = 0;
			}
			
			// Field order: skipass flag, user number (unsigned, as a uid with its top bit set reads
			// negative) left-aligned in 18 characters, departments, group, price list (3 digits
			// each), the same user number zero-padded to 18 digits, balance in
			// cents to 9 digits, a fixed 999999999, an empty field, then 0. For example, user 999
			// with 555 cents gives "...|000000000000000999|000000555|999999999||0".
			return $"{iSkipass}{dl}{((uint)_userNumber).ToString().PadRight(18,' ')}{dl}{_depts:D3}{dl}{_userGroup:D3}" +
				$"{dl}{_priceList:D3}{dl}{(uint)_userNumber:D18}{dl}{_chipValueRow:D9}{dl}{999999999:D9}{dl}{String.Empty}{dl}0";
		}
		
		/// <summary>
        /// Init der Variablen des Chips
		/// </summary>
		public void InitChipValues()
		{
			// _pollUid is not reset here, so CheckUID can still compare against it.
			_chipUid = 0;
			_userNumber = 0;
			_accountNumber = 0;
			_priceList = 0;
			_userGroup = 0;
			_depts = 0;
			_objectNumber = 0;
			_cardType = 0;
			_chipValueRow = 0;
		}
		
		#region HandleErrorCodes
		/// <summary>
		/// Reader error text is fetched only for codes that have their own result. Codes 10-20 and
		/// any unknown code return ExceptionOccurs and leave _errorText empty.
		/// </summary>
		private Mr1ErrorResults HandleErrorCodes(int result)
        {
			switch (result) {
				case 0:
					return Mr1ErrorResults.OK;
				case 1:
					_mr1.ErrorText_VB(ref _errorText);
					return Mr1ErrorResults.TelegrammTimeout;
				case 2:
					_mr1.ErrorText_VB(ref  _errorText);
					return Mr1ErrorResults.TelegramCorrupted;
				case 3:
					_mr1.ErrorText_VB(ref  _errorText);
					return Mr1ErrorResults.TelegramFrameError;
				case 4:
					_mr1.ErrorText_VB(ref  _errorText);
					return Mr1ErrorResults.TransmissionImpossible;
				case 5:
					_mr1.ErrorText_VB(ref  _errorText);
					return Mr1ErrorResults.CannotClosePort;
				case 6:
					_mr1.ErrorText_VB(ref  _errorText);
					return Mr1ErrorResults.PortBusy;
				case 7:
					_mr1.ErrorText_VB(ref  _errorText);
					return Mr1ErrorResults.CannotOpenPort;
				case 8:
					_mr1.ErrorText_VB(ref  _errorText);
					return Mr1ErrorResults.CannotSetupPort;
				case 9:
					_mr1.ErrorText_VB(ref  _errorText);
					return Mr1ErrorResults.BufferOverrun;
				case 21:
					_mr1.ErrorText_VB(ref  _errorText);
					return Mr1ErrorResults.ReaderError;
				case 22:
					_mr1.ErrorText_VB(ref  _errorText);
					return Mr1ErrorResults.NotTagInProximity;
				case 23:
					_mr1.ErrorText_VB(ref  _errorText);
					return Mr1ErrorResults.TagCouldNotBeRead;
				case 24:
					_mr1.ErrorText_VB(ref  _errorText);
					return Mr1ErrorResults.TagCouldNotBeWritten;
				case 25:
					_mr1.ErrorText_VB(ref  _errorText);
					return Mr1ErrorResults.CommandError;
				case 281:
					_mr1.ErrorText_VB(ref  _errorText);
					return Mr1ErrorResults.CommandUnknown;
				case 10:
					return Mr1ErrorResults.ExceptionOccurs;
				case 11:
					return Mr1ErrorResults.ExceptionOccurs;
				case 12:
					return Mr1ErrorResults.ExceptionOccurs;
				case 13:
					return Mr1ErrorResults.ExceptionOccurs;
				case 14:
					return Mr1ErrorResults.ExceptionOccurs;
				case 15:
					return Mr1ErrorResults.ExceptionOccurs;
				case 16:
					return Mr1ErrorResults.ExceptionOccurs;
				case 17:
					return Mr1ErrorResults.ExceptionOccurs;
				case 18:
					return Mr1ErrorResults.ExceptionOccurs;
				case 19:
					return Mr1ErrorResults.ExceptionOccurs;
				case 20:
					return Mr1ErrorResults.ExceptionOccurs;
				default:
					return Mr1ErrorResults.ExceptionOccurs;
			}
		}
		#endregion

		#region CoreFunctions
		/// <summary>
        /// Öffnen des com Ports
		/// </summary>
		/// <returns>OK wenn erfolgreich</returns>
        public Mr1ErrorResults OpenReader()
        {
			try{
				_errorText = String.Empty;
				Mr1ErrorResults result = HandleErrorCodes(_mr1.PortOpen(_serialCom));
				// The flag is set only on OK, so a failed open leaves the reader marked closed.
				if(result == Mr1ErrorResults.OK){
					_isReaderOpen = true;
				}else{
					_isReaderOpen = false;
				}
				return result;
			}catch(Exception ex){
				_ifExecption = ex;
				return Mr1ErrorResults.ExceptionOccurs;
			}
		}
		
		/// <summary>
        /// Schliessen des Ports
		/// </summary>
		/// <returns>OK wenn erfolgreich</returns>
        public Mr1ErrorResults CloseReader(){
			try{
				_errorText = String.Empty;
				Mr1ErrorResults result = HandleErrorCodes(_mr1.PortClose());
				// The open flag is cleared whether or not the port closed cleanly.
				_isReaderOpen = false;
                InitChipValues();
				// After closing, _mr1 is null, so every later reader call throws and returns
				// ExceptionOccurs. A new instance is needed to read again.
				_mr1 = null;
				return result;
			}catch(Exception ex){
				_ifExecption = ex;
				return Mr1ErrorResults.ExceptionOccurs;
			}
		}
		
		/// <summary>
		/// Pollvorgang ausführen
		/// </summary>
		/// <returns>OK wenn Chip vorhanden</returns>
        public Mr1ErrorResults Poll()
        {
			_errorText = string.Empty;
			byte[] data;
			try{
				// Command 40 is the uid poll used by Poll, CheckUID and the uid-only read.
				_mr1.F = 40;
				Mr1ErrorResults result = HandleErrorCodes(_mr1.Transceive());
				if(result == Mr1ErrorResults.OK){
					data = new byte[4];
					// The uid is taken only from a 4-byte reply. Any other length still returns OK
					// but leaves _pollUid and _chipUid at their previous values.
					if(_mr1.L == 4){
						for(int i = 0; i < _mr1.L; i++){
							data[i] = (byte) _mr1.GetDataByte(i);
						}
						_pollUid = BitConverter.ToInt32(data,0);
						_chipUid = _pollUid;
					}
				}
				return result;
			}catch(Exception ex){
				_ifExecption = ex;
                // The values are cleared so that a failed poll leaves no stale card data in the
                // handover line.
                InitChipValues();
				return Mr1ErrorResults.ExceptionOccurs;
			}	
		}
		
		/// <summary>
        /// Überprüfung der UID
		/// </summary>
		/// <param name="aktuelleUID">Stringwerte bei Bedarf ändern</param>
		/// <returns>true wenn UID gleich der aloten UID ist</returns>
		public bool CheckUID(int aktuelleUID)
        {
			_errorText = string.Empty;
			byte[] data;
			try{
				_mr1.F = 40;
				Mr1ErrorResults result = HandleErrorCodes(_mr1.Transceive());
				if(result == Mr1ErrorResults.OK){
					data = new byte[4];
					// If the reply is not 4 bytes long, the comparison below uses the _pollUid
					// from an earlier poll.
					if(_mr1.L == 4){
						for(int i = 0; i < _mr1.L; i++){
							data[i] = (byte) _mr1.GetDataByte(i);
						}
						_pollUid = BitConverter.ToInt32(data,0);
					}
				}else{
					return false;
				}
				if(_pollUid == aktuelleUID){
					return true;
				}else{
					return false;
				}
			}catch(Exception ex){
				_ifExecption = ex;
				InitChipValues();
				return false;
			}
		}
		
		/// <summary>
        /// Besonderheit der Kaufmann Karten ist das zusätzliche Auslesen der uniqueid
        /// siehe: uniqueID Ticket.CustomerCardID i.V.m. Hauptlager Erlebnisbad
		/// Wird die UID gelesen so wird als Ergebnisdaten die Seriennummer des Chips gelesen
		/// </summary>
		/// <returns></returns>
        public Mr1ErrorResults ReadChipInfo()
        {
			_errorText = string.Empty;
			Mr1ErrorResults result;
			byte[] data;
			// The uid is copied into _userNumber so the handover line and CheckSnr work on cards
			// that only have a uid.
			if(_readOnlyUID){
				try{
					InitChipValues();
					_mr1.F = 40;
					result = HandleErrorCodes(_mr1.Transceive());
					if(result == Mr1ErrorResults.OK){
						data = new byte[4];
						if(_mr1.L == 4){
							for(int i = 0; i < _mr1.L; i++){
								data[i] = (byte) _mr1.GetDataByte(i);
							}
							_chipUid = BitConverter.ToInt32(data, 0);
							_userNumber = _chipUid;
						}
					
					}
					return result;
				}catch(Exception ex){
					_ifExecption = ex;
					InitChipValues();
					return Mr1ErrorResults.ExceptionOccurs;
				}
			}else{
				try{
					_mr1.F = 48;
					result = HandleErrorCodes(_mr1.Transceive());
					if(result == Mr1ErrorResults.OK){
						data = new byte[_mr1.L];
						if(_mr1.L > 0){
							for(int i = 0; i < _mr1.L; i++){
								data[i] = (byte) _mr1.GetDataByte(i);
							}
							// Record layout for command 48: bytes 0-3 chip uid, 4-7 user number,
							// 8-11 account, 12 user group, 13 price list, 14 departments, 17-18
							// object number, 19 card type. A reply shorter than 20 bytes throws
							// here, and the catch resets all chip values.
							_chipUid = BitConverter.ToInt32(data,0);
							_userNumber = BitConverter.ToInt32(data,4);
							_accountNumber = BitConverter.ToInt32(data,8);
							_userGroup = Convert.ToInt32(data[12]);
							_priceList = Convert.ToInt32(data[13]);
							_depts = Convert.ToInt32(data[14]);
							_objectNumber = BitConverter.ToInt16(data,17);
							_cardType = Convert.ToInt32(data[19]);
						}
						// ReadValue runs after the record is read, so the balance belongs to the
						// same card, and _chipUid is overwritten with the uid from the value
						// reply.
						result = ReadValue();
					}else{
						InitChipValues();
					}
					return result;
				}catch(Exception ex){
					_ifExecption = ex;
					InitChipValues();
					return Mr1ErrorResults.ExceptionOccurs;
				}
			}
		}
		
		/// <summary>
        /// Auslesen des Chipstandes
		/// </summary>
		/// <returns></returns>
        public Mr1ErrorResults ReadValue()
        {
			try{
				_mr1.F = 49;
				Mr1ErrorResults result = HandleErrorCodes(_mr1.Transceive());
				byte[] data;
				if(result == Mr1ErrorResults.OK){
					data = new byte[_mr1.L];
					if(_mr1.L > 0){
						for(int i = 0; i < _mr1.L; i++){
							data[i] = (byte) _mr1.GetDataByte(i);
						}
						// The value reply carries the uid in bytes 0-3 and the raw cent balance in
						// bytes 4-7, so it needs at least 8 bytes.
						_chipUid = BitConverter.ToInt32(data,0);
						_chipValueRow = BitConverter.ToInt32(data,4);						
					}
				}
				return result;
			}catch(Exception ex){
				_ifExecption = ex;
                InitChipValues();
				return Mr1ErrorResults.ExceptionOccurs;
			}
		}
		
		/// <summary>
        /// Beschreiben des Chipstandes
		/// </summary>
		/// <param name="valueToChange"></param>
		/// <param name="aufwerten"></param>
		/// <returns></returns>
        public Mr1ErrorResults WriteValue(int valueToChange, bool aufwerten, int uniqueID)
        {
			try{
                _mr1.F = 50;
				byte[] uidBytes = BitConverter.GetBytes(uniqueID);
				byte topUpFlag = 0;
				byte[] changeValue;
				if(aufwerten) topUpFlag = 1;
				changeValue = BitConverter.GetBytes(valueToChange);
				// sourceIndex is the position in uidBytes or changeValue, i the position in the frame.
				int sourceIndex = 0;
                for (int i=0;i< (4+4+1);i++)
		{
				if(i < 4){
					_mr1.SetDataByte(uidBytes[sourceIndex], i);
					sourceIndex++;
				}
				// Resetting sourceIndex here makes the amount bytes start at changeValue[0]; without it
				// they would read past the end of the 4-byte array.
				if(i == 4){
					sourceIndex = 0;
					_mr1.SetDataByte(topUpFlag, i);					
				}
					
				if(i > 4){
					
					_mr1.SetDataByte(changeValue[sourceIndex], i);
					sourceIndex++;
				}

                }
                WriteChipLog("WriteValue : ID: " + uniqueID.ToString() + " WertVeränderung: " + valueToChange.ToString() + " Aufwerten: " + topUpFlag.ToString());
				return HandleErrorCodes(_mr1.Transceive());
			}catch(Exception ex){
				_ifExecption = ex;
				InitChipValues();
                return Mr1ErrorResults.ExceptionOccurs;
            }
		}
		#endregion
        /// <summary>
        /// Logbuch datei erstellen
        /// </summary>
        /// <param name="message">Logbuch mit aktuellen Werten</param>
        public static void WriteChipLog(string message)
        {

            StreamWriter sw = null;

            try
            {
                // The log is appended to. Any I/O failure is swallowed so that logging never stops
                // a card write.
                sw = new StreamWriter(@"C:\mfserver\chiplogKaufmann.log", true);
                sw.WriteLine(DateTime.Now.ToLongDateString()
                        + " Time: "
                        + DateTime.Now.ToLongTimeString()
                        + " "
                        + DateTime.Now.Millisecond.ToString()
                        + " "
                        + message);

            }catch(Exception){
                
            }
            finally
            {
                // The writer is closed in finally so the file is released even when WriteLine
                // throws.
                if (sw != null) sw.Close();
            }
        }
	}//E KaufmannMR1
}//E Namespace
