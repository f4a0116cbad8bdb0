/*
 * Implements the platform services interface for desktop .NET and Mono. Files are kept in a
 * per-client folder under local application data, or in an override folder. The class also
 * supplies hashing, device and app snapshots, network type detection, and relays unhandled
 * exceptions through events. The main constructor subscribes to AppDomain unhandled exceptions and
 * to network availability changes, and both are turned into events for subscribers. Ready raises
 * an initial network event. Each file method creates the folder on demand before touching files,
 * and several reported values are fixed constants.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Xamarin.InsightsCore;
using IEnumerator = System.Collections.IEnumerator;
using Xamarin.InsightsCore.Json;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.CompilerServices;
using System.Reflection;
using Xamarin.InsightsCore.States;
using System.IO;
using System.Threading.Tasks;
using System.Net.NetworkInformation;


namespace Xamarin.InsightsCore
{
	class PlatformServices : IPlatformServices
	{
		/// <summary>
		/// Only SetBackgroundState writes this flag, and IsBackgrounded reports it.
		/// </summary>
		private bool isSuspended = false;
	
		/// <summary>
		/// When this is non-null, ConfigDirectory returns it as is, so it replaces the whole
		/// default path.
		/// </summary>
		public string OverrideCacheDirectory;
		
		public PlatformServices (string versionIdentifier, string clientNamespaceIdentifier, string cacheDirectoryOverride = null)
		{
			this.versionIdentifier = versionIdentifier;
			this.clientNamespaceIdentifier = clientNamespaceIdentifier;
			OverrideCacheDirectory = cacheDirectoryOverride;
			// From here on, any unhandled exception in the AppDomain flows through HandleException
			// into UnhandledException.
			AppDomain.CurrentDomain.UnhandledException += CurrentDomainOnUnhandledException;
			LogDebug ("Attaching unhandled exception handler");
			
			NetworkChange.NetworkAvailabilityChanged += (sender, args) =>
			{
				EmitNetworkChangedEvent ();
			};
		}

		/// <summary>
		/// Looks only at interfaces that are up and are not loopback. Every type other than
		/// Wireless80211 counts as "wired". If none qualify, the result is "".
		/// </summary>
		string GetNetworkType ()
		{
			var nics = NetworkInterface.GetAllNetworkInterfaces ();
			String networkType = "";
			foreach (NetworkInterface nic in nics) {
				if (nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback) {
					string type = nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? "wifi" : "wired";
					if (networkType == "") {
						networkType = type;
					}
					// Wired wins once seen, so the order does not matter: wifi then Ethernet, or
					// Ethernet then wifi, both give "wired".
					if (networkType == "wifi" && type == "wired") {
						//We have two active network interfaces, and one of them is wifi. 
						networkType = type;
					}
				}
			}
			return networkType;
		}
		
		/// <summary>
		/// Used in testing scenario
		/// </summary>
		public PlatformServices (IMockUnhandledExceptionEventEmitter eventEmitter)
		{
			// This constructor sets neither the identifiers nor the AppDomain hook. Path.Combine
			// throws on a null argument, so ConfigDirectory needs OverrideCacheDirectory set in
			// this case.
			if (eventEmitter != null) {
				eventEmitter.UnhandledException += MockOnUnhandledException;
			}
		}

		string ConfigDirectory
		{
			get {
				if (OverrideCacheDirectory != null)
					return OverrideCacheDirectory;

				string specialFolder = Environment.GetFolderPath (Environment.SpecialFolder.LocalApplicationData);
				// For example, namespace "MyApp" gives
				// <LocalApplicationData>/XamarinInsights/MyApp. The path is recomputed on each
				// access.
				return Path.Combine (specialFolder, "XamarinInsights", clientNamespaceIdentifier);
			}
		}

		public event EventHandler<PortableUnhandledExceptionEventArgs> UnhandledException;
		public event EventHandler<PortableUnhandledExceptionEventArgs> InternalException;
		public event EventHandler<BackgroundedChangedEventArgs> BackgroundStateChange;
		public event EventHandler<EventArgs> Terminating;
		public event EventHandler<PortableCrashBlobEventArgs> NewCrashBlob;
		public event EventHandler<FuzzyNetworkChangeEventArgs> NetworkChanged;
		public event EventHandler<PortableTrackEventArgs> TrackEvent;
		string versionIdentifier { get; set; }
		
		string clientNamespaceIdentifier { get; set; }

		public void Ready ()
		{
			// Gives listeners the current network type at startup instead of waiting for the first
			// availability change.
			EmitNetworkChangedEvent ();
		}

		public void EmitNetworkChangedEvent ()
		{
			var networkType = GetNetworkType ();
			
			// Copying the handler to a local keeps a concurrent unsubscribe between the null check
			// and the call from turning into a null invoke. The state reported is always
			// Unlimited.
			var handler = NetworkChanged;
			if (handler != null)
				handler (this, new FuzzyNetworkChangeEventArgs (FuzzyNetworkState.Unlimited, networkType));
		}
		
		public void InjectMockEventEmitter (IMockUnhandledExceptionEventEmitter eventEmitter)
		{
			if (eventEmitter != null) {
				eventEmitter.UnhandledException += MockOnUnhandledException;
			}
		}

		public Assembly[] GetAssemblies ()
		{
			return AppDomain.CurrentDomain.GetAssemblies ();
		}

		public string GenerateHash (string input)
		{
			SHA512 hasher = new SHA512Managed ();
			// SHA-512 over the UTF-16 bytes of the input. BitConverter renders the 64 bytes as
			// hyphen-separated hex pairs, which is 191 characters, and equal inputs always give
			// equal strings.
			byte[] hash = hasher.ComputeHash (Encoding.Unicode.GetBytes (input));
			return BitConverter.ToString (hash);
		}

		public void EmitInternalException (Exception exception, bool disableInsights = false)
		{
			if (InternalException == null)
				return;

			// A NullReferenceException from a handler, or from the event becoming null after the
			// check, is swallowed; other exceptions propagate to the caller.
			try {
				InternalException (this, new PortableUnhandledExceptionEventArgs (exception, disableInsights));
			} catch (NullReferenceException) {
			}
		}

		public long GetMilliSecondsSinceEpoch ()
		{
			// The cast truncates, so 1.9 ms becomes 1. Subtract works on ticks, so the unspecified
			// Kind of the epoch value does not shift the result.
			return (long)DateTime.UtcNow.Subtract (new DateTime (1970, 1, 1)).TotalMilliseconds;
		}

		public string SystemLogs ()
		{
			return "";
		}

		public void EmitTerminating ()
		{
			if (Terminating == null)
				return;

			try {
				Terminating (this, null);
			} catch (NullReferenceException) {
			}
		}

		public void SetBackgroundState (bool isSuspendedState)
		{
			// Repeated calls with the same state do nothing. For example, going false to true
			// raises one event with true, and a second true returns early.
			if (isSuspendedState == isSuspended)
				return;
			isSuspended = isSuspendedState;

			if (BackgroundStateChange == null)
				return;

			try {
				BackgroundStateChange (this, new BackgroundedChangedEventArgs (isSuspended));
			} catch (NullReferenceException) {
			}
		}

		public bool IsBackgrounded ()
		{
			return isSuspended;
		}
		
		public IExceptionProcessor GetExceptionProcessor ()
		{
			return new DefaultExceptionProcessor ();
		}

		public string GetDeviceId ()
		{
			var interfaces = NetworkInterface.GetAllNetworkInterfaces ();
			// Joins the hex physical addresses of all interfaces in enumeration order, then hashes
			// that text. Adding, removing or reordering interfaces changes the ID.
			var aggregatedMAC = interfaces.Aggregate ("", (current, nic) => current + nic.GetPhysicalAddress ());

			var algo = new SHA512Managed ();
			var newBytes = algo.ComputeHash (Encoding.UTF8.GetBytes (aggregatedMAC));
			return BitConverter.ToString (newBytes);
		}

		public System.Threading.Tasks.Task<AppState> GetAppState ()
		{
			// Runs the blocking getter on a thread-pool task.
			return System.Threading.Tasks.Task.Factory.StartNew (GetAppStateBlocking);
		}

		public System.Threading.Tasks.Task<DeviceState> GetDeviceState ()
		{
			return System.Threading.Tasks.Task.Factory.StartNew (GetDeviceStateBlocking);
		}

		public System.Threading.Tasks.Task<DeviceInfoData> GetDeviceInfoData ()
		{
			// All gathering below runs synchronously on the caller's thread, and only the object
			// construction happens inside the returned task. Only fixed drives are listed, each
			// with its total size.
			var drives = new List<Drive> ();
			foreach (var drive in DriveInfo.GetDrives ()) {
				if (drive.DriveType == DriveType.Fixed) {
					drives.Add (new Drive() {
							Name = drive.Name,
							Size = drive.TotalSize
					});
				}
			}
			
			string appId;
			try {
				// GetEntryAssembly can return null in some hosts, and the resulting exception
				// leaves "unknown".
				appId = System.Reflection.Assembly.GetEntryAssembly().GetName().Name;
			}
			catch (Exception) {
				appId = "unknown";
			}
			
			string OS = "";
			string Version = "";
			int cpuCount = 1;
			long totalmemory = 0;
			string Locale = "";
			// The screen bounds are read outside any try, so an exception here leaves
			// GetDeviceInfoData without returning a task.
			var Resolution = new DeviceResolution {
				Height = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height,
				Width = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width
			};
			// Each value has its own try, so one failure keeps the other values. The defaults stay
			// "", 1 CPU and 0 memory. Only NullReferenceException is caught.
			try {
				OS = Environment.OSVersion.Platform.ToString();
			} catch(NullReferenceException) {
				//Can't currently test this branch
			}
			try {
				Version = Environment.OSVersion.VersionString;
			} catch(NullReferenceException) {
				//Can't currently test this branch
			}
			try {
				cpuCount = Environment.ProcessorCount;
			} catch(NullReferenceException) {
				//Can't currently test this branch
			}
			try {
				totalmemory = GetTotalMemory();
			} catch(NullReferenceException) {
				//Can't currently test this branch
			}
			try {
				Locale = CultureInfo.CurrentUICulture.Name;
			} catch(NullReferenceException) {
				//Can't currently test this branch
			}
			return Task.Factory.StartNew (() => new DeviceInfoData {
				//Need to get Assembly name rather than namespace.
				ApplicationID = appId,
				PlatformID = "net40",
				Drives = drives.ToArray (),
				Jailbroken = false,
				Manufacturer = "unknown",
				MobileOperator = "unknown",
				Model = "unknown",
				OS = OS,
				TotalMemory = totalmemory,
				Version = Version,
				CpuCount = cpuCount,
				Locale = Locale,
				Resolution = Resolution,
			});
		}

		public System.Threading.Tasks.Task<Stream> GetFileReadStream (string id)
		{
			return System.Threading.Tasks.Task.Factory.StartNew ((() => {
				return GetFileReadStreamBlocking (id);
			}));
		}

		public Task<Stream> GetFileWriteStream (string id)
		{
			return System.Threading.Tasks.Task.Factory.StartNew ((() => {
				return GetFileWriteStreamBlocking (id);
			}));
		}

		public Stream GetFileWriteStreamBlocking (string id)
		{
			if (!Directory.Exists (ConfigDirectory))
				Directory.CreateDirectory (ConfigDirectory);

			// The id is combined under ConfigDirectory, and CreateDirectory above also creates any
			// missing parent folders.
			var file = Path.Combine (ConfigDirectory, id);
			// Create truncates, so shorter data leaves no old trailing bytes in the file.
			return File.Create (file);
		}

		public string[] GetDirectoryListing ()
		{
			if (!Directory.Exists (ConfigDirectory))
				Directory.CreateDirectory (ConfigDirectory);

			// Directory.GetFiles returns full paths. Path.Combine returns its second argument when
			// that argument is absolute, so these paths also work with DeleteFile.
			return Directory.GetFiles (ConfigDirectory);
		}

		public void DeleteFile (string filename)
		{
			if (!Directory.Exists (ConfigDirectory))
				Directory.CreateDirectory (ConfigDirectory);
			try {
				// A missing file is not an error for File.Delete. Any other failure is logged and
				// swallowed.
				File.Delete (Path.Combine (ConfigDirectory, filename));
			} catch (Exception e) {
				LogDebug ("Could not delete file: " + filename + ": " + e.Message);
			}

		}

		public AppState GetAppStateBlocking ()
		{
			long memoryUse = 0;
			try {
				// Working set in bytes; a failure leaves 0.
				memoryUse = System.Diagnostics.Process.GetCurrentProcess ().WorkingSet64;
			} catch (Exception) {
			}
			
			return new AppState {
				Backgrounded = false,
					MemoryUse = memoryUse,
					Orientation = "unknown"
			};
		}

		public DeviceState GetDeviceStateBlocking ()
		{
			long availableFreeSpace = 0;
			// Compares each fixed drive's root with the full paths of "C:\" and "\". The last
			// match wins, and no match leaves 0.
			foreach (var drive in DriveInfo.GetDrives ()) {
				//find C:\ on Windows or / on Posix
				if (drive.DriveType == DriveType.Fixed) {
					DirectoryInfo cDrive = new DirectoryInfo ("C:\\");
					DirectoryInfo rootDrive = new DirectoryInfo ("\\");
				
					if (drive.RootDirectory.FullName == cDrive.FullName || drive.RootDirectory.FullName == rootDrive.FullName)
						availableFreeSpace = drive.AvailableFreeSpace;
				}
			}
			long workingset = 0;
			try {
				var proc = System.Diagnostics.Process.GetCurrentProcess ();
				workingset = proc.WorkingSet64;
			} catch (Exception) {
				//Can't currently test this branch
			}
			
			// The battery, charging, orientation, operator and network values are constants.
			// TotalMemory is not wrapped in a try, so its exceptions propagate.
			return new DeviceState {
				BatteryLevel = 100,
					Charging = false,
					DeviceOrientation = "unknown",
					FreeSpace = availableFreeSpace,
					MemoryUse = workingset,
					MobileOperator = "",
					NetworkState = "unknown",
					TotalMemory = GetTotalMemory ()
			};
		}

		public string GetAppVersion ()
		{
			return versionIdentifier;
		}

		public string GetAppExtraVersion ()
		{
			return "";
		}

		[MethodImpl (MethodImplOptions.NoInlining)]
		public void LogDebug (string message)
		{
		}

		[MethodImpl (MethodImplOptions.NoInlining)]
		public void LogWarning (string message)
		{
			message = "Warning: " + message;
		}

		public bool IsCompressedStreamSupported ()
		{
			return CompressionHandler.PerformCompressionCheck ();
		}

		public Stream GetCompressedStream (Stream stream, CompressionMode compressionMode)
		{
			// Throws for every stream and mode.
			throw new NotImplementedException ("GZipStream is not supported on this platform");
		}

		public IWebPoster CreateWebPoster ()
		{
			return new WebPoster40 ();
		}

		public IStopwatch GetStopwatch ()
		{
			return new PlatformStopWatch ();
		}

		#region Event Handlers

		void MockOnUnhandledException (object sender, PortableUnhandledExceptionEventArgs portableUnhandledExceptionEventArgs)
		{
			// Forwards the mock's sender and arguments unchanged.
			UnhandledException.Invoke (sender, portableUnhandledExceptionEventArgs);
		}

		public delegate void UnhandledExceptionMockHandler (Exception exception);
	
		void HandleException (object sender, System.Exception exception)
		{
			var eventArgs = new PortableUnhandledExceptionEventArgs {
				Exception = exception
			};
		
			LogDebug ("Handling exception: " + exception);
			// Shared by the AppDomain hook, after it casts ExceptionObject to Exception.
			UnhandledException.Invoke (sender, eventArgs);
		}
	
		private void CurrentDomainOnUnhandledException (object sender, UnhandledExceptionEventArgs unhandledExceptionEventArgs)
		{
			var exception = (Exception)unhandledExceptionEventArgs.ExceptionObject;
			HandleException (sender, exception);
		}

		#endregion

		#region Non-interface Methods

		private Stream GetFileReadStreamBlocking (string id)
		{
			if (!Directory.Exists (ConfigDirectory))
				Directory.CreateDirectory (ConfigDirectory);

			var file = Path.Combine (ConfigDirectory, id);

			//Can't test due to reliance on file system
			try {
				// A missing file is created empty and returned, so readers see a zero-length
				// stream rather than an exception.
				return File.OpenRead (file);
			} catch (FileNotFoundException) {
				return File.Create (file);
			}
		}

		private static bool IsRunningOnMono
		{
			get {
				// Mono is detected only by the presence of its Mono.Runtime type.
				return Type.GetType("Mono.Runtime") != null;
			}
		}
		private static long GetTotalMemory()
		{
			if(IsRunningOnMono)
			{
				try
				{
					// The Mono counter's raw value is returned. The two caught exception types
					// yield 0, and any other exception propagates.
					var memCounter = new System.Diagnostics.PerformanceCounter("Mono Memory", "Total Physical Memory");
					return memCounter.RawValue;
				}
				catch (InvalidOperationException)
				{
					return 0;
				}
				catch (TypeLoadException)
				{
					return 0;
				}
			}
			else
			{
				// For example, two modules with a capacity of 8589934592 each give 17179869184.
				long totPhys = 0L;
				var searcher = new System.Management.ManagementObjectSearcher ("SELECT Capacity FROM Win32_PhysicalMemory");
				foreach (System.Management.ManagementBaseObject item in searcher.Get()) {
					// Capacity is in bytes, one installed module per item; their sum is the total.
					totPhys += Convert.ToInt64(item.Properties["Capacity"].Value);
				}
				return totPhys;
			}
		}
		#endregion
	}
}
