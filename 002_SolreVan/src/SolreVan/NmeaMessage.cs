using System;


namespace SolreVan
{
	/// <summary>
	/// Base class for decoded NMEA messages
	/// </summary>
	public abstract class NmeaMessage: ICloneable
	{
		public enum DecodeExceptionsOption
		{
			DoNotThrow,
			Throw
		}

		//
		// Protected Class Variable Section
		//
		protected bool			valid;
		protected string		type;
		protected int			minimumNumberOfFields;
		protected bool			throwDecodeExceptions;
		protected int			fieldNumber;	//Used to track decode field
		protected string		errorMessage;

		//
		// Protected Function Section
		//
		protected abstract bool DecodeFields( NmeaString nmeaString);

		//
		// Public Function Section
		//
		public NmeaMessage()
		{
			Init();
		}

		public NmeaMessage(DecodeExceptionsOption decodeExceptionsOption)
		{
			Init();
			// Init runs before this assignment, so its reset of throwDecodeExceptions does not
			// undo the option.
			throwDecodeExceptions = (decodeExceptionsOption == DecodeExceptionsOption.Throw);
		}

		protected virtual void Init()
		{
			valid						= false;
			type						= null;
			// Set to int.MaxValue so Decode rejects every string until a subclass overrides Init
			// and lowers it.
			minimumNumberOfFields		= int.MaxValue;	//Safety, don't decode until overriden
			throwDecodeExceptions		= false;
			fieldNumber					= 0;
		}


		/// <summary>
		/// Attempts to decode an NmeaString into an NmeaMessage
		/// </summary>
		/// <param name="nmeaString">Populated NmeaString object</param>
		/// <returns>True if decode was successful, otherwise false</returns>
		public bool Decode(NmeaString nmeaString)
		{
			// Reset before any check, so a failed decode never leaves Valid true from an earlier
			// message.
			valid = false;
			errorMessage = string.Format("Message Decode Fail: {0} ",type);

			if (nmeaString.valid)
			{
				if (nmeaString.GetHeader() == type)
				{
					if (nmeaString.numberOfFields >= minimumNumberOfFields)
					{
						try
						{
							// Field 0 is the header; subclasses advance fieldNumber as they read,
							// so the catch can report which field threw.
							fieldNumber = 1;
							valid = DecodeFields(nmeaString);
						}
						catch
						{
							errorMessage += string.Format("at Field {0}",fieldNumber);
						}
					}
					else
					{
						errorMessage += string.Format("Invalid Number Of Fields: Rcvd {0} Minimum is {1}",nmeaString.numberOfFields,minimumNumberOfFields);
					}
				}
				else
				{
					errorMessage += string.Format("Invalid NMEA Header: {0}",nmeaString.GetHeader());
				}
			}
			else
			{
				errorMessage += "NMEA Object is not valid";
			}

			// Every failure path runs through here, so throwing mode still builds the full error
			// text first.
			if (throwDecodeExceptions && !valid)
			{
				throw new Exception(errorMessage);
			}

			return(valid);
		}

		public string Type
		{
			get
			{
				return(type);
			}
		}

		public bool Valid
		{
			get
			{
				return(valid);
			}
		}

		public bool ThrowDecodeExceptions
		{
			get
			{
				return(throwDecodeExceptions);
			}

			set
			{
				throwDecodeExceptions = value;
			}
		}

		#region Implementation of ICloneable
		/// <summary>
		/// Used to create a copy of a NMEA Message
		/// </summary>
		/// <returns>New NMEA Message object containing the same data</returns>
		public object Clone()
		{
			// Shallow copy: reference-type fields are shared with the original.
			return MemberwiseClone();
		}
		#endregion Implementation of ICloneable

	}
}
