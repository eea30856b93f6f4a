using System;
using System.Printing;
using System.Printing.Interop;

namespace CardPrinting
{
	/// <summary>
	/// A printer's settings as the bytes of its DEVMODEW structure.
	/// </summary>
	public class Devmode
	{
		// Offsets in DEVMODEW: dmFields after the 32-character device name and four WORDs,
		// dmCopies after six more WORDs.
		private const int FieldsOffset = 72;
		private const int CopiesOffset = 86;
		private const int DM_COPIES = 0x100;
		private readonly byte[] _data;

		public Devmode(byte[] data)
		{
			_data = data;
		}

		/// <summary>
		/// A DEVMODE that does not set dmCopies prints one copy.
		/// </summary>
		public int Copies => (BitConverter.ToInt32(_data, FieldsOffset) & DM_COPIES) != 0 ? BitConverter.ToInt16(_data, CopiesOffset) : 1;

		/// <summary>
		/// Opens a queue by its full name; "\\HOST\Printer" is opened through the print server "\\HOST".
		/// </summary>
		public static PrintQueue OpenQueue(string printerName)
		{
			string serverName = printerName.StartsWith(@"\\") ? @"\\" + printerName.Substring(2).Split('\\')[0] : null;
			return new PrintQueue(new PrintServer(serverName), printerName);
		}

		/// <summary>
		/// Throws when the user has no settings of their own for the printer.
		/// </summary>
		public static Devmode GetUserDefaultSettings(string printerName)
		{
			using (PrintQueue queue = OpenQueue(printerName))
			{
				return FromPrintTicket(queue, queue.UserPrintTicket, BaseDevModeType.UserDefault);
			}
		}

		public static Devmode GetGlobalDefaultSettings(string printerName)
		{
			using (PrintQueue queue = OpenQueue(printerName))
			{
				return FromPrintTicket(queue, queue.DefaultPrintTicket, BaseDevModeType.PrinterDefault);
			}
		}

		public static Devmode FromPrintTicket(PrintQueue queue, PrintTicket ticket, BaseDevModeType baseType)
		{
			using (var converter = new PrintTicketConverter(queue.FullName, PrintTicketConverter.MaxPrintSchemaVersion))
			{
				return new Devmode(converter.ConvertPrintTicketToDevMode(ticket, baseType));
			}
		}

		public static bool SaveUserDefaultSettings(string printerName, Devmode devmode)
		{
			try
			{
				using (PrintQueue queue = OpenQueue(printerName))
				{
					queue.UserPrintTicket = devmode.ToPrintTicket(printerName);
					queue.Commit();
					return true;
				}
			}
			catch (PrintSystemException)
			{
				return false;
			}
		}

		public PrintTicket ToPrintTicket(string printerName)
		{
			using (var converter = new PrintTicketConverter(printerName, PrintTicketConverter.MaxPrintSchemaVersion))
			{
				return converter.ConvertDevModeToPrintTicket(_data);
			}
		}
	}
}
