using System;
using System.IO;
using System.Security.Cryptography;
using Xamarin.InsightsCore;

namespace Xamarin.InsightsCore
{
	/// <summary>
	/// Holds a string whose value, or only its hash when DoNotHash is false, is persisted under id.
	/// </summary>
	class CachedString
	{
		string hash, cache;
		readonly string id;
		volatile bool flushQueued = false;

		public readonly bool DoNotHash;

		object lockObj = new Object ();

		public CachedString (string id, bool doNotHash = false)
		{
			cache = "";

			DoNotHash = doNotHash;
			lock (lockObj) {
				try {
					// With hashing on, only the hash is read back; cache stays "" until the first
					// Update.
					if (DoNotHash)
						cache = IOWriter.ReadDiskImage (id);
					else
						hash = IOWriter.ReadDiskImage (id);
				} catch (FileNotFoundException) {
					//No need to log, this is expected if the file hasn't been created yet.
					hash = "";
					cache = "";
				} catch (IOException) {
					hash = "";
					cache = "";
					// An unreadable image is deleted so the next flush starts from a fresh file.
					Device.PlatformServices.DeleteFile (id);
				} catch (Exception e) {
					Device.PlatformServices.LogWarning ("Unexpected exception when reading disk image (" + id + "): " + e.Message);
					hash = "";
					cache = "";
					Device.PlatformServices.DeleteFile (id);
				}
			}

			flushQueued = false;
			this.id = id;
		}

		public delegate void SavedEventHandler (object sender);
		public event SavedEventHandler FlushedToDisk;

		public override string ToString ()
		{
			return cache;
		}

		//Returns true if the data was updated, else returns false
		public bool Update (string data, bool sync = false)
		{
			lock (lockObj) {
				cache = data;
				if (!DoNotHash) {
					var newHash = ComputeHash (data);
					// Unchanged data returns false and writes nothing, which also holds for the
					// first call when a hash is on disk.
					if (String.Compare (newHash, hash, StringComparison.CurrentCulture) == 0)
						return false;
					hash = newHash;
				}
				if (sync)
					FlushToDisk (fireEvent: false);
				else
					QueueFlush ();
			}

			return true;
		}

		void QueueFlush ()
		{
			// Coalesces updates: at most one delayed write is pending, and it writes the latest
			// value when it runs about a second later.
			if (flushQueued)
				return;
			flushQueued = true;
			Utilities.Delay (1000).ContinueWith (task => {
				// Cleared before the write, so an Update during or after it, or after a failed
				// write, queues a flush of its own.
				flushQueued = false;
				FlushToDisk (fireEvent: true);
			});
		}


		//Synchronous by design
		void FlushToDisk (bool fireEvent)
		{

			lock (lockObj) {
				IOWriter.WriteDiskImage (id, DoNotHash ? cache : hash);
				if (fireEvent && FlushedToDisk != null)
					FlushedToDisk (this);
			}
		}

		static string ComputeHash (string data)
		{
			return Device.PlatformServices.GenerateHash (data);
		}
	}
}
