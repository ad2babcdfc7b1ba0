/*
 * Declares the contract for a communications port. Callers open it with no arguments or with a
 * port number and baud rate, send raw bytes or strings (with optional CR or CRLF endings), and
 * subscribe to events for received data, received lines, receive exceptions and transmitted lines
 * or data.
 */
using System;

namespace SolreVan
{
	public enum DTR_CONTROL { DISABLE = 0, ENABLE = 1, HANDSHAKE = 2 }
	public enum RTS_CONTROL { DISABLE = 0, ENABLE = 1, HANDSHAKE = 2, TOGGLE = 3 }

	/// <summary>
	/// Available() reports one of these values, and absent (-1) is kept apart from unavailable (0).
	/// </summary>
	public enum PortStatus
	{
		unavailable	= 0,
		available	= 1,
		absent		= -1
	}

	/// <summary>
	/// Every event delegate carries the port as sender, with data as byte arrays and lines as
	/// strings.
	/// </summary>
	public delegate void TOnRxDataDelegate( object sender, byte[] data);
	public delegate void TOnRxLineDelegate( object sender, string s);
	public delegate void TOnRxExceptionDelegate( object sender, Exception e );
	public delegate void TOnTxLineDelegate( object sender, string s);
	public delegate void TOnTxDataDelegate(object sender, byte[] data);
	public delegate void TOnNotifyDelegate(object sender);
	public delegate void TParamlessDelegate();


	public struct NavPoint
	{
		public double x;
		public double y;
	};
	public struct LatLon
	{
		public double longitude;
		public double latitude;
	};

	/// <summary>
	/// A port's settings; callers cast it to the concrete settings class of the port.
	/// </summary>
	public interface ICommSettings
	{
	}

	/// <summary>
	/// Settings is typed as the empty ICommSettings, so its values are reached only through the
	/// concrete class of the port.
	/// </summary>
	public interface ICommPort
	{
		event TOnRxDataDelegate		OnRxDataEvent;
		event TOnRxLineDelegate		OnRxLineEvent;
		event TOnRxExceptionDelegate OnRxExceptionEvent;
		event TOnTxLineDelegate		OnTxLineEvent;
		event TOnTxDataDelegate		OnTxDataEvent;

		bool IsOpen { get; }
		void Open();
		void Open( int Port, int Baud );
		void Close();
		PortStatus Available();
		void SendString(string s);
		void SendStringCRLF(string s);
		void SendStringCR(string s);
		void SendData(byte[] data);

		ICommSettings Settings
		{
			get;
			set;
		}
		string ToString();
	};
}
