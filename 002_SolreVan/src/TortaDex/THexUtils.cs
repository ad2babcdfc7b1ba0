using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace TortaDex
{
	/// <summary>
	/// Reads Intel HEX records into a flash image and turns records into bytes, and bytes in
	/// Base64 (the compressed form a hex file or a download may use), and back.
	/// </summary>
	public class THexUtils
	{
		public enum HexRecordType
		{
			HEX_DATA_RECORD = 0,
			HEX_END_RECORD = 1,
			HEX_EXT_SEG_ADDR_RECORD = 2,
			HEX_START_SEG_ADDR_RECORD = 3,
			HEX_EXT_LINEAR_ADDR_RECORD = 4,
			HEX_START_LINEAR_ADDR_RECORD = 5,
			/// <summary>Not a record: no ':' start, bad hex, wrong length or checksum.</summary>
			HEX_BAD_RECORD = -1
		}

		private uint FApplicationBase = 0;
		private uint FUpperAddress = 0;
		private MemoryStream FImage = new MemoryStream();

		/// <summary>The address that the image starts at.</summary>
		public uint ApplicationBase
		{
			get { return FApplicationBase; }
			set { FApplicationBase = value; }
		}

		/// <summary>
		/// Gives the record's type; a data record is laid into the image at
		/// ((upper address &lt;&lt; 16) + offset) - ApplicationBase, an extended linear address
		/// record sets the upper address.
		/// </summary>
		public HexRecordType ProcessHexLine(string line)
		{
			byte[] record = CompressToByteArray(line);
			if (record == null)
			{
				return HexRecordType.HEX_BAD_RECORD;
			}
			HexRecordType type = (HexRecordType)record[3];
			if (type == HexRecordType.HEX_DATA_RECORD)
			{
				long address = ((long)FUpperAddress << 16) + (record[1] << 8) + record[2] - FApplicationBase;
				if (address >= 0)
				{
					// Gaps between records read as erased flash.
					while (FImage.Length < address)
					{
						FImage.WriteByte(0xFF);
					}
					FImage.Position = address;
					FImage.Write(record, 4, record[0]);
				}
			}
			else if (type == HexRecordType.HEX_EXT_LINEAR_ADDR_RECORD && record[0] == 2)
			{
				FUpperAddress = (uint)((record[4] << 8) + record[5]);
			}
			return type;
		}

		public byte[] Image
		{
			get { return FImage.ToArray(); }
		}

		/// <summary>The one's complement of the 32-bit sum of the image's bytes.</summary>
		public uint ChecksumOnesCompliment32OnImage()
		{
			uint sum = 0;
			foreach (byte b in FImage.ToArray())
			{
				sum += b;
			}
			return ~sum;
		}

		/// <summary>Writes the image to image.bin.</summary>
		public void WriteImage()
		{
			File.WriteAllBytes("image.bin", FImage.ToArray());
		}

		/// <summary>
		/// The record's bytes: count at [0], address at [1] and [2], type at [3], data from [4],
		/// checksum last; null unless the line is a whole ':' record with a right checksum.
		/// </summary>
		public byte[] CompressToByteArray(string line)
		{
			line = line.Trim();
			if (line.Length < 11 || line[0] != ':' || line.Length % 2 == 0)
			{
				return null;
			}
			byte[] record = new byte[(line.Length - 1) / 2];
			byte sum = 0;
			for (int i = 0; i < record.Length; i++)
			{
				if (!byte.TryParse(line.Substring(1 + 2 * i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out record[i]))
				{
					return null;
				}
				sum += record[i];
			}
			if (sum != 0 || record.Length != record[0] + 5)
			{
				return null;
			}
			return record;
		}

		/// <summary>A ':' record as its bytes in Base64.</summary>
		public string CompressTo64bitEncLine(string line)
		{
			byte[] record = CompressToByteArray(line);
			return record == null ? line : Convert.ToBase64String(record);
		}

		/// <summary>A record's bytes in Base64 as its ':' record.</summary>
		public string Uncompress64bitEncLine(string line)
		{
			StringBuilder record = new StringBuilder(":");
			foreach (byte b in Convert.FromBase64String(line.Trim()))
			{
				record.Append(b.ToString("X2"));
			}
			return record.ToString();
		}
	}
}
