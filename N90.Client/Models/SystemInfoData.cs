/*
 * Holds one snapshot of hardware readings as plain doubles, plus the local time stamp of the
 * snapshot. It also has a factory for an all-zero snapshot and a copy that goes member by member.
 * Every member is a double or a DateTime, so a copy made by Clone shares no state with its source,
 * and later writes to one never show in the other.
 */
using System;

namespace N90.Client.Models
{
    public class SystemInfoData
    {
        public double CPUTemperature { get; set; }
        public double CPUClock { get; set; }
        public double CPUFanSpeed { get; set; }
        public double CPUUsage { get; set; }
        public double GPUTemperature { get; set; }
        public double GPUClock { get; set; }
        public double GPUFanSpeed { get; set; }
        public double GPUUsage { get; set; }
        public double RAMUsage { get; set; }
        public double RAMUsed { get; set; }
        public double RAMAvailable { get; set; }
        public double RAMTotal { get; set; }
        public double CDriveUsage { get; set; }
        public double DDriveUsage { get; set; }
        public double EDriveUsage { get; set; }
        public double UploadSpeed { get; set; }
        public double DownloadSpeed { get; set; }
        public double CPUPower { get; set; }    // CPU功率
        public double CPUVoltage { get; set; }  // CPU电压
        public double GPUPower { get; set; }    // GPU功率
        public double GPUVoltage { get; set; }  // GPU电压
        /// <summary>
        /// Set from the local clock when the object is constructed, so even a bare new instance
        /// carries a time. CreateDefaultData and Clone both assign it explicitly.
        /// </summary>
        public DateTime LastUpdated { get; set; } = DateTime.Now;

        /// <summary>
        /// Yields the same values a parameterless constructor would, since doubles start at 0, but
        /// spells each one out. LastUpdated ends up as the time of this call.
        /// </summary>
        public static SystemInfoData CreateDefaultData()
        {
            return new SystemInfoData
            {
                CPUTemperature = 0,
                CPUClock = 0,
                CPUFanSpeed = 0,
                CPUUsage = 0,
                GPUTemperature = 0,
                GPUClock = 0,
                GPUFanSpeed = 0,
                GPUUsage = 0,
                RAMUsage = 0,
                RAMUsed = 0,
                RAMAvailable = 0,
                RAMTotal = 0,
                CDriveUsage = 0,
                DDriveUsage = 0,
                EDriveUsage = 0,
                UploadSpeed = 0,
                DownloadSpeed = 0,
                CPUPower = 0,
                CPUVoltage = 0,
                GPUPower = 0,
                GPUVoltage = 0,
                LastUpdated = DateTime.Now
            };
        }

        // 克隆方法，用于线程安全的数据传递
        public SystemInfoData Clone()
        {
            // Each property is copied by hand. A property added to the class must also be listed
            // here, or the copy keeps that property's initial value instead of the source's.
            return new SystemInfoData
            {
                CPUTemperature = this.CPUTemperature,
                CPUClock = this.CPUClock,
                CPUFanSpeed = this.CPUFanSpeed,
                CPUUsage = this.CPUUsage,
                GPUTemperature = this.GPUTemperature,
                GPUClock = this.GPUClock,
                GPUFanSpeed = this.GPUFanSpeed,
                GPUUsage = this.GPUUsage,
                RAMUsage = this.RAMUsage,
                RAMUsed = this.RAMUsed,
                RAMAvailable = this.RAMAvailable,
                RAMTotal = this.RAMTotal,
                CDriveUsage = this.CDriveUsage,
                DDriveUsage = this.DDriveUsage,
                EDriveUsage = this.EDriveUsage,
                UploadSpeed = this.UploadSpeed,
                DownloadSpeed = this.DownloadSpeed,
                CPUPower = this.CPUPower,
                CPUVoltage = this.CPUVoltage,
                GPUPower = this.GPUPower,
                GPUVoltage = this.GPUVoltage,
                LastUpdated = this.LastUpdated
            };
        }
    }
}
