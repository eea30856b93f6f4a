/*
 * Checks whether a printer's driver files are present, using the Windows spooler through
 * winspool.drv, and packages the outcome as a PrinterDriverState. Check opens the printer, asks
 * GetPrinterDriver for a level-2 driver record, and tests its driver and configuration file paths
 * on disk. PrinterWorkerErrorState combines that result with whether spooling must be disabled.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace CardPrinting
{
	public enum DriverState
	{
		OK,
		MissingDll,
		InvalidDllVersion,
		FailedToLoadDll,
		InvalidTargetMachineForDll
	}

	public class DriverDllInfo
	{
		public DriverDllInfo(string path, Version minimumVersion = null)
		{
			Path = path;
			MinimumVersion = minimumVersion;
		}

		public string Path { get; }
		public Version MinimumVersion { get; }
	}

	public class PrinterDriverState
	{
		/// <summary>
		/// The Win32 ERROR_FILE_NOT_FOUND code, reported together with MissingDll.
		/// </summary>
		private const int ErrorFileNotFound = 2;

		public PrinterDriverState(DriverState state, DriverDllInfo[] dlls, int windowsErrorCode)
		{
			State = state;
			Dlls = dlls;
			WindowsErrorCode = windowsErrorCode;
		}

		public DriverState State { get; }
		public DriverDllInfo[] Dlls { get; }
		public int WindowsErrorCode { get; }

		/// <summary>
		/// Reads the printer's driver from the spooler and looks for its rendering and
		/// configuration DLLs; a printer or driver the spooler cannot give is FailedToLoadDll
		/// with the spooler's error.
		/// </summary>
		public static PrinterDriverState Check(string printerName)
		{
			if (!OpenPrinter(printerName, out IntPtr printer, IntPtr.Zero))
			{
				return new PrinterDriverState(DriverState.FailedToLoadDll, new DriverDllInfo[0], Marshal.GetLastWin32Error());
			}
			IntPtr buffer = IntPtr.Zero;
			try
			{
				// This first call passes no buffer, only to learn the needed size in bytes; its
				// failure is expected.
				GetPrinterDriver(printer, null, 2, IntPtr.Zero, 0, out int size);
				buffer = Marshal.AllocHGlobal(size);
				// The buffer holds the record followed by the strings it points to, so it stays
				// allocated until the record is read.
				if (!GetPrinterDriver(printer, null, 2, buffer, size, out size))
				{
					return new PrinterDriverState(DriverState.FailedToLoadDll, new DriverDllInfo[0], Marshal.GetLastWin32Error());
				}
				var info = Marshal.PtrToStructure<DriverInfo2>(buffer);
				// Only DriverPath and ConfigFile are tested; Dlls lists the missing ones, without
				// minimum versions.
				var missing = new[] { info.DriverPath, info.ConfigFile }.Where(path => !File.Exists(path)).Select(path => new DriverDllInfo(path)).ToArray();
				return missing.Length == 0
					? new PrinterDriverState(DriverState.OK, missing, 0)
					: new PrinterDriverState(DriverState.MissingDll, missing, ErrorFileNotFound);
			}
			finally
			{
				// FreeHGlobal accepts IntPtr.Zero, so an early return before allocation is
				// covered; the printer handle is closed on every path after a successful open.
				Marshal.FreeHGlobal(buffer);
				ClosePrinter(printer);
			}
		}

		/// <summary>
		/// The field order and Unicode strings follow the Win32 DRIVER_INFO_2 layout, which level 2
		/// returns.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct DriverInfo2
		{
			public int Version;
			public string Name;
			public string Environment;
			public string DriverPath;
			public string DataFile;
			public string ConfigFile;
		}

		[DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern bool OpenPrinter(string printerName, out IntPtr printer, IntPtr defaults);

		[DllImport("winspool.drv", SetLastError = true)]
		private static extern bool ClosePrinter(IntPtr printer);

		[DllImport("winspool.drv", EntryPoint = "GetPrinterDriverW", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern bool GetPrinterDriver(IntPtr printer, string environment, int level, IntPtr driverInfo, int bufferSize, out int needed);
	}

	public class PrinterWorkerErrorState
	{
		public PrinterWorkerErrorState(string printerName, bool requiresSpoolingDisabled, PrinterDriverState printerDriverState)
		{
			PrinterName = printerName;
			RequiresSpoolingDisabled = requiresSpoolingDisabled;
			PrinterDriverState = printerDriverState;
		}

		/// <summary>
		/// True when spooling must be disabled or the driver check found anything other than OK.
		/// </summary>
		public bool HasError => RequiresSpoolingDisabled || PrinterDriverState.State != DriverState.OK;
		public bool RequiresSpoolingDisabled { get; }
		public string PrinterName { get; }
		public PrinterDriverState PrinterDriverState { get; }
	}
}
