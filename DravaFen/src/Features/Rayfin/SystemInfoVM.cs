/*
 * Holds device status values for binding, each property raising change notification through Set.
 * ApplyStateAsync reads keyed entries from a RayfinState and copies them into the properties.
 * Identity fields such as serial number, versions, time zone and NTP server are read only when
 * initial is true. Storage, temperatures, humidity and link speed are refreshed on every call.
 */
using GalaSoft.MvvmLight;
using System;
using System.Threading.Tasks;

namespace DravaFen.Features.Rayfin {
	public class SystemInfoVM : ObservableObject {
		private double ambientTemp;
		private double cpuTemp;
		private string firmwareVersion;
		private string generation;
		private double humidity;
		private int networkLinkSpeed;
		private string ntpServerAddress;
		private string romVersion;
		private string serialNumber;
		private double storageSpace;
		/// <summary>
		/// Shown until an initial ApplyStateAsync assigns the TeensyMode entry.
		/// </summary>
		private string teensyState = "Unknown";
		private string timeZone;
		private string version;
		private double totalStorageSpace;

		public SystemInfoVM() {
			this.DiskSpaceRemainingGB = 0;
			// Goes through the scaling setter, but zero divided by ten stays zero.
			CPUTemp = 0;
		}
		public double AmbientTemp {
			get => ambientTemp;
			set => Set(ref ambientTemp, value);
		}
		public double CPUTemp {
			get => cpuTemp;
			// The incoming value is rounded to an int and then divided by ten, so 452.0 becomes
			// 45.2. Reading CPUTemp and assigning it back divides it by ten again.
			set => Set(ref cpuTemp, (double)(Convert.ToInt32(value) / 10f));
		}
		public double DiskSpaceRemainingGB {
			get => storageSpace;
			set => Set(ref storageSpace, value);
		}
		public double TotalDiskSpaceGB {
			get => totalStorageSpace;
			set => Set(ref totalStorageSpace, value);
		}
		public string FirmwareVersion {
			get => firmwareVersion;
			set => Set(ref firmwareVersion, value);
		}
		public string Generation {
			get => generation;
			set => Set(ref generation, value);
		}
		public double Humidity {
			get => humidity;
			set => Set(ref humidity, value);
		}
		public int NetworkLinkSpeed {
			get => networkLinkSpeed;
			set => Set(ref networkLinkSpeed, value);
		}
		public string NtpServer {
			get => ntpServerAddress;
			set => Set(ref ntpServerAddress, value);
		}
		public string RomVersion {
			get => romVersion;
			set => Set(ref romVersion, value);
		}
		public string SerialNumber {
			get => serialNumber;
			set => Set(ref serialNumber, value);
		}
		public string TeensyState {
			get => teensyState;
			// Private, so only ApplyStateAsync inside this class changes it.
			private set => Set(ref teensyState, value);
		}
		public string TimeZone {
			get => timeZone;
			set => Set(ref timeZone, value);
		}
		public string Version {
			get => version;
			set => Set(ref version, value);
		}

		public async Task ApplyStateAsync(RayfinState state, bool initial = false) {
			if (initial) {
				// The string entries are copied into the properties only after all of them have
				// been read.
				state.TryGetValue("device.SerialNumber", out string serialNumber);
				state.TryGetValue("device.RomVersion", out string romVersion);
				state.TryGetValue("app.Version", out string version);
				state.TryGetValue("device.TeensyMode", out string teensyMode);
				state.TryGetValue("device.FirmwareVersion", out string firmwareVersion);
				state.TryGetValue("time.TimeZone", out string timeZone);
				state.TryGetValue("ntp.Server", out string ntpServer);
				state.TryGetValue("device.Generation", out string generation);

				this.SerialNumber = serialNumber;
				this.RomVersion = romVersion;
				this.Version = version;
				this.TeensyState = teensyMode;
				this.FirmwareVersion = firmwareVersion;
				this.TimeZone = timeZone;
				this.NtpServer = ntpServer;
				this.Generation = generation;
			}

			// These numeric entries are applied on every call, so repeated calls keep the live
			// readings current.
			state.TryGetValue("device.StorageRemaining", out double storageRemaining);
			state.TryGetValue("device.TotalStorage", out double totalStorage);
			state.TryGetValue("device.CPUTemperature", out double cpuTemp);
			state.TryGetValue("device.AmbientTemperature", out double ambientTemp);
			state.TryGetValue("device.Humidity", out double humidity);
			// Link speed is read as an int, unlike the other readings, which are doubles.
			state.TryGetValue("network.ConnectionSpeed", out int linkSpeed);

			this.DiskSpaceRemainingGB = storageRemaining;
			this.TotalDiskSpaceGB = totalStorage;
			// The raw reading passes through the CPUTemp setter, which divides it by ten.
			this.CPUTemp = cpuTemp;
			this.AmbientTemp = ambientTemp;
			this.Humidity = humidity;
			this.NetworkLinkSpeed = linkSpeed;
		}
	}
}
