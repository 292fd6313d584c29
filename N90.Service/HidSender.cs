/*
 * Encodes the readings of a HardwareData snapshot, custom text and lighting commands into small
 * byte packets and writes them to the first HID device that matches a vendor and product ID. Every
 * packet has the same layout: a 0x00 byte, a segment index byte, a value-type byte, a
 * payload-length byte, then the payload. All writes go through SendByteData. When a write fails,
 * it closes the device, enumerates it again and reports failure, so the caller resends on its next
 * cycle. The only shared state is the one device handle, which OpenDevice replaces and CloseDevice
 * clears.
 */
using HidLibrary;
using N90.Shared;
using N90.Shared.Services;

namespace N90.Service
{
    /// <summary>
    /// HID发送类, 使用HidDevice发送数据
    /// </summary>
    public class HidSender
    {

        /// <summary>
        /// Fixed at construction. They pick the device in HidDevices.Enumerate and are logged as
        /// four-digit hex.
        /// </summary>
        private readonly int vid;
        private readonly int pid;
        /// <summary>
        /// Null until a matching device has been enumerated. After CloseDevice it is null again,
        /// and OpenDevice replaces it with a fresh enumeration.
        /// </summary>
        private HidDevice? device;
        public event Action? DeviceReopened;

        /// <summary>
        /// True only while a device handle exists and the library reports it connected; a closed or
        /// never-found device reads as false.
        /// </summary>
        public bool IsDeviceConnected => device != null && device.IsConnected;

        /// <summary>
        /// Opening is attempted once here and its result is discarded. A missing device does not
        /// throw; it leaves the sender unconnected until SendByteData's reopen path or an explicit
        /// OpenDevice call finds one.
        /// </summary>
        public HidSender(int vid, int pid)
        {
            this.vid = vid;
            this.pid = pid;
            OpenDevice();
        }


        /// <summary>
        /// Returns true only when a matching device was found, was connected and OpenDevice on it
        /// did not throw. Every other outcome, including exceptions, returns false after logging.
        /// </summary>
        public bool OpenDevice()
        {
            try
            {
                var devices = HidDevices.Enumerate(vid, pid);
                // When several devices share the ID pair, only the first one enumerated is used.
                // With none, the field becomes null.
                device = devices.FirstOrDefault();
                if (device != null && device.IsConnected)
                {
                    device.OpenDevice();
                    LoggerExtensions.LogHidCommunication("OpenDevice", $"VID:{vid:X4} PID:{pid:X4}", true);
                    return true;
                }
                // A device that was found but is not connected stays in the field unopened, so
                // IsDeviceConnected still reads false.
                return false;
            }
            catch (Exception ex)
            {
                ex.LogExceptionWithCaller("Failed to open HID device");
                return false;
            }
        }

        /// <summary>
        /// 关闭设备
        /// </summary>
        public void CloseDevice()
        {
            try
            {
                // Only an open device is closed and cleared. A handle that exists but is not open
                // is left in the field for the next OpenDevice to overwrite.
                if (device != null && device.IsOpen)
                {
                    device.CloseDevice();
                    device = null;
                    LoggerExtensions.LogHidCommunication("CloseDevice", $"VID:{vid:X4} PID:{pid:X4}", true);
                }
            }
            catch (Exception ex)
            {
                ex.LogExceptionWithCaller("Failed to close HID device");
            }

        }

        /// <summary>
        /// 发送数据
        /// </summary>
        public void SendData(HardwareData data, byte temperatureCelsiusCode)
        {


            // Each reading whose show flag is set becomes its own packet, sent in the fixed order
            // below: date, time, weekday, CPU, GPU, RAM, case fans, disk, then network.
            // SendByteData's return values are ignored here, so one failed packet does not stop
            // the others in the same call.
            if (data.Date.show)
            {
                // The date value must be three dash-separated integers, year first. Otherwise
                // indexing or int.Parse throws, and no later packet in this call is sent.
                var dateStr = data.Date.value.Split('-');
                int year = int.Parse(dateStr[0]);
                int month = int.Parse(dateStr[1]);
                int day = int.Parse(dateStr[2]);
                var dataPacket = new byte[8];
                dataPacket[0] = 0x00;
                dataPacket[1] = 0x00;
                dataPacket[2] = data.Date.type;
                dataPacket[3] = 0x04; // 数据长度=日期值的长度
                // The year takes two bytes in the machine's byte order (low byte first on
                // little-endian systems), followed by one byte each for month and day, giving a
                // 4-byte payload.
                BitConverter.GetBytes((short)year).CopyTo(dataPacket, 4);
                dataPacket[6] = (byte)month;
                dataPacket[7] = (byte)day;
                Logger.LogInfo("Date: " + data.Date.value);
                SendByteData(dataPacket);
            }


            if (data.Time.show)
            {
                // The time value must be three colon-separated integers. For example, 13:05:09
                // becomes the payload bytes 0D 05 09.
                var timeStr = data.Time.value.Split(':');
                int hour = int.Parse(timeStr[0]);
                int minute = int.Parse(timeStr[1]);
                int second = int.Parse(timeStr[2]);
                var dataPacket = new byte[7];
                dataPacket[0] = 0x00;
                dataPacket[1] = 0x00;
                dataPacket[2] = data.Time.type;
                dataPacket[3] = 0x03; // 数据长度 = 时间值的长度
                dataPacket[4] = (byte)hour;
                dataPacket[5] = (byte)minute;
                dataPacket[6] = (byte)second;
                Logger.LogInfo("Time: " + data.Time.value);
                SendByteData(dataPacket);
            }


            if (data.Weekday.show)
            {
                // Chinese and English day names both map to 1 for Monday through 7 for Sunday. Any
                // other text is sent as 0.
                int weekdayNumber = data.Weekday.value switch
                {
                    "星期一" or "Monday" => 1,
                    "星期二" or "Tuesday" => 2,
                    "星期三" or "Wednesday" => 3,
                    "星期四" or "Thursday" => 4,
                    "星期五" or "Friday" => 5,
                    "星期六" or "Saturday" => 6,
                    "星期日" or "Sunday" => 7,
                    _ => 0
                };
                byte[] dataPacket =
                {
                    0x00, 0x00, data.Weekday.type, 0x01, (byte)weekdayNumber
                };
                Logger.LogInfo("Weekday: " + data.Weekday.value);
                SendByteData(dataPacket);
            }

            if (data.CPUTemperature.show)
            {
                var dataPacket = new byte[7];
                dataPacket[0] = 0x00;
                dataPacket[1] = 0x00;
                dataPacket[2] = data.CPUTemperature.type;
                dataPacket[3] = 0x03;
                dataPacket[4] = temperatureCelsiusCode;
                // The temperature payload is three bytes: the caller's unit code, then the reading
                // times 100 as a 16-bit signed integer. So 45.5 is sent as 4550, which fits only
                // for readings from -327.68 to 327.67.
                BitConverter.GetBytes((short)(data.CPUTemperature.value.Value * 100)).CopyTo(dataPacket, 5);
                Logger.LogInfo($"CPU温度: {data.CPUTemperature.value}");
                SendByteData(dataPacket);
            }

            if (data.CPUUsage.show)
            {
                var dataPacket = new byte[6];
                dataPacket[0] = 0x00;
                dataPacket[1] = 0x00;
                dataPacket[2] = data.CPUUsage.type;
                dataPacket[3] = 0x02;
                // Percentages, power, RAM and disk values use the same scheme without the unit
                // byte: value times 100 in two bytes. For example, 12.25 becomes 1225.
                BitConverter.GetBytes((short)(data.CPUUsage.value.Value * 100)).CopyTo(dataPacket, 4);
                Logger.LogInfo($"CPU使用率: {data.CPUUsage.value}");
                SendByteData(dataPacket);
            }

            if (data.CPUPower.show)
            {
                var dataPacket = new byte[6];
                dataPacket[0] = 0x00;
                dataPacket[1] = 0x00;
                dataPacket[2] = data.CPUPower.type;
                dataPacket[3] = 0x02;
                // Power is held at the largest value the two bytes carry, 327.67 W, so a higher
                // draw is not wrapped into a negative number.
                BitConverter.GetBytes((short)Math.Clamp(data.CPUPower.value.Value * 100, short.MinValue, short.MaxValue)).CopyTo(dataPacket, 4);
                Logger.LogInfo($"CPU功率: {data.CPUPower.value}");
                SendByteData(dataPacket);
            }

            if (data.CPUFanSpeed.show)
            {
                var dataPacket = new byte[6];
                dataPacket[0] = 0x00;
                dataPacket[1] = 0x00;
                dataPacket[2] = data.CPUFanSpeed.type;
                dataPacket[3] = 0x02;
                // Fan speeds are sent unscaled as a 16-bit signed integer, so 1450 RPM is sent as
                // 1450.
                BitConverter.GetBytes((short)(data.CPUFanSpeed.value.Value)).CopyTo(dataPacket, 4);
                Logger.LogInfo($"CPU风扇转速: {data.CPUFanSpeed.value}");
                SendByteData(dataPacket);
            }

            if (data.CPUModel.show)
            {
                // The model string is sent as UTF-8 bytes, not characters, so multi-byte
                // characters count more than once toward the 60-byte limit.
                var modelStrBytes = System.Text.Encoding.UTF8.GetBytes(data.CPUModel.value);
                int segmentLength = 60;

                // 检查长度是否需要分段发送
                if (modelStrBytes.Length > segmentLength)
                {
                    // The text is split into 60-byte pieces. A 130-byte string gives
                    // Math.Ceiling(130/60.0) = 3 packets carrying 60, 60 and 10 bytes.
                    int segments = (int)Math.Ceiling(modelStrBytes.Length / (double)segmentLength);
                    for (int segmentIndex = 0; segmentIndex < segments; segmentIndex++)
                    {
                        int offset = segmentIndex * segmentLength;
                        int currentLength = Math.Min(segmentLength, modelStrBytes.Length - offset);
                        var dataPacket = new byte[currentLength + 4];
                        dataPacket[0] = 0x00;
                        // The second byte carries the segment index 0, 1, 2 and so on, so the
                        // pieces can be told apart and ordered.
                        dataPacket[1] = (byte)segmentIndex;
                        dataPacket[2] = data.CPUModel.type;
                        dataPacket[3] = (byte)currentLength;
                        Buffer.BlockCopy(modelStrBytes, offset, dataPacket, 4, currentLength);
                        Logger.LogInfo("CPU型号: " + data.CPUModel.value);
                        SendByteData(dataPacket);
                    }
                }
                else
                {
                    // Text of up to 60 bytes goes in one packet with segment index 0. Empty text
                    // gives a 4-byte packet with length 0.
                    var dataPacket = new byte[modelStrBytes.Length + 4];
                    dataPacket[0] = 0x00;
                    dataPacket[1] = 0x00;
                    dataPacket[2] = data.CPUModel.type;
                    dataPacket[3] = (byte)modelStrBytes.Length;
                    Buffer.BlockCopy(modelStrBytes, 0, dataPacket, 4, modelStrBytes.Length);
                    Logger.LogInfo("CPU型号: " + data.CPUModel.value);
                    SendByteData(dataPacket);
                }

            }

            if (data.GPUTemperature.show)
            {
                var dataPacket = new byte[7];
                dataPacket[0] = 0x00;
                dataPacket[1] = 0x00;
                dataPacket[2] = data.GPUTemperature.type;
                dataPacket[3] = 0x03;
                dataPacket[4] = temperatureCelsiusCode;
                // Encoded the same way as the CPU temperature, with the same unit code.
                BitConverter.GetBytes((short)(data.GPUTemperature.value.Value * 100)).CopyTo(dataPacket, 5);
                Logger.LogInfo($"GPU温度: {data.GPUTemperature.value}");
                SendByteData(dataPacket);
            }

            if (data.GPUMemoryUsage.show)
            {
                var dataPacket = new byte[6];
                dataPacket[0] = 0x00;
                dataPacket[1] = 0x00;
                dataPacket[2] = data.GPUMemoryUsage.type;
                dataPacket[3] = 0x02;
                BitConverter.GetBytes((short)(data.GPUMemoryUsage.value.Value * 100)).CopyTo(dataPacket, 4);
                Logger.LogInfo($"GPU内存使用率: {data.GPUMemoryUsage.value}");
                SendByteData(dataPacket);
            }

            if (data.GPUPower.show)
            {
                var dataPacket = new byte[6];
                dataPacket[0] = 0x00;
                dataPacket[1] = 0x00;
                dataPacket[2] = data.GPUPower.type;
                dataPacket[3] = 0x02;
                BitConverter.GetBytes((short)Math.Clamp(data.GPUPower.value.Value * 100, short.MinValue, short.MaxValue)).CopyTo(dataPacket, 4);
                Logger.LogInfo($"GPU功率: {data.GPUPower.value}");
                SendByteData(dataPacket);
            }

            if (data.GPUModel.show)
            {
                // Segmented exactly like the CPU model, under the GPU model's value type.
                var modelStrBytes = System.Text.Encoding.UTF8.GetBytes(data.GPUModel.value);
                int segmentLength = 60;
                if (modelStrBytes.Length > segmentLength)
                {
                    int segments = (int)Math.Ceiling(modelStrBytes.Length / (double)segmentLength);
                    for (int segmentIndex = 0; segmentIndex < segments; segmentIndex++)
                    {
                        int offset = segmentIndex * segmentLength;
                        int currentLength = Math.Min(segmentLength, modelStrBytes.Length - offset);
                        var dataPacket = new byte[currentLength + 4];
                        dataPacket[0] = 0x00;
                        dataPacket[1] = (byte)segmentIndex;
                        dataPacket[2] = data.GPUModel.type;
                        dataPacket[3] = (byte)currentLength;
                        Buffer.BlockCopy(modelStrBytes, offset, dataPacket, 4, currentLength);
                        Logger.LogInfo("GPU型号: " + data.GPUModel.value);
                        SendByteData(dataPacket);
                    }
                }
                else
                {
                    var dataPacket = new byte[modelStrBytes.Length + 4];
                    dataPacket[0] = 0x00;
                    dataPacket[1] = 0x00;
                    dataPacket[2] = data.GPUModel.type;
                    dataPacket[3] = (byte)modelStrBytes.Length;
                    Buffer.BlockCopy(modelStrBytes, 0, dataPacket, 4, modelStrBytes.Length);
                    Logger.LogInfo("GPU型号: " + data.GPUModel.value);
                    SendByteData(dataPacket);
                }
            }

            if (data.RAMUsage.show)
            {
                var dataPacket = new byte[6];
                dataPacket[0] = 0x00;
                dataPacket[1] = 0x00;
                dataPacket[2] = data.RAMUsage.type;
                dataPacket[3] = 0x02;
                BitConverter.GetBytes((short)(data.RAMUsage.value.Value * 100)).CopyTo(dataPacket, 4);
                Logger.LogInfo($"RAM使用率: {data.RAMUsage.value}");
                SendByteData(dataPacket);
            }

            if (data.AvailableRAM.show)
            {
                var dataPacket = new byte[6];
                dataPacket[0] = 0x00;
                dataPacket[1] = 0x00;
                dataPacket[2] = data.AvailableRAM.type;
                dataPacket[3] = 0x02;
                // Available RAM is also multiplied by 100 before being cut to 16 bits, so values
                // above 327.67 do not fit.
                BitConverter.GetBytes((short)(data.AvailableRAM.value.Value * 100)).CopyTo(dataPacket, 4);
                Logger.LogInfo($"可用RAM: {data.AvailableRAM.value}");
                SendByteData(dataPacket);
            }

            if (data.CaseFan1Speed.show)
            {
                var dataPacket = new byte[6];
                dataPacket[0] = 0x00;
                dataPacket[1] = 0x00;
                dataPacket[2] = data.CaseFan1Speed.type;
                dataPacket[3] = 0x02;
                // Both case fans are sent unscaled, like the CPU fan.
                BitConverter.GetBytes((short)(data.CaseFan1Speed.value.Value)).CopyTo(dataPacket, 4);
                Logger.LogInfo($"机箱风扇1转速: {data.CaseFan1Speed.value}");
                SendByteData(dataPacket);
            }

            if (data.CaseFan2Speed.show)
            {
                var dataPacket = new byte[6];
                dataPacket[0] = 0x00;
                dataPacket[1] = 0x00;
                dataPacket[2] = data.CaseFan2Speed.type;
                dataPacket[3] = 0x02;
                BitConverter.GetBytes((short)(data.CaseFan2Speed.value.Value)).CopyTo(dataPacket, 4);
                Logger.LogInfo($"机箱风扇2转速: {data.CaseFan2Speed.value}");
                SendByteData(dataPacket);
            }

            // 发送硬盘数据
            if (data.HDDTemperature.show)
            {
                var dataPacket = new byte[7];
                dataPacket[0] = 0x00;
                dataPacket[1] = 0x00;
                dataPacket[2] = data.HDDTemperature.type;
                dataPacket[3] = 0x03;
                dataPacket[4] = temperatureCelsiusCode; // 温度单位摄氏
                // Disk temperature uses the same 3-byte unit-plus-value payload as the CPU and
                // GPU.
                BitConverter.GetBytes((short)(data.HDDTemperature.value.Value * 100)).CopyTo(dataPacket, 5);
                Logger.LogInfo($"HDD温度: {data.HDDTemperature.value}");
                SendByteData(dataPacket);
            }

            if (data.HDDUsage.show)
            {
                var dataPacket = new byte[6];
                dataPacket[0] = 0x00;
                dataPacket[1] = 0x00;
                dataPacket[2] = data.HDDUsage.type;
                dataPacket[3] = 0x02;
                BitConverter.GetBytes((short)(data.HDDUsage.value.Value * 100)).CopyTo(dataPacket, 4);
                Logger.LogInfo($"HDD使用率: {data.HDDUsage.value}");
                SendByteData(dataPacket);
            }

            // 发送网络速度数据
            if (data.UploadSpeed.show)
            {
                var dataPacket = new byte[8];
                dataPacket[0] = 0x00;
                dataPacket[1] = 0x00;
                dataPacket[2] = data.UploadSpeed.type;
                dataPacket[3] = 0x04;
                // Network speeds use a 4-byte payload. Convert.ToInt32 rounds value times 100 to
                // the nearest integer, so 12.34 becomes 1234, and it throws OverflowException when
                // the result is outside the Int32 range.
                BitConverter.GetBytes(Convert.ToInt32(data.UploadSpeed.value.Value * 100d)).CopyTo(dataPacket, 4);
                Logger.LogInfo($"上传速度: {data.UploadSpeed.value}");
                SendByteData(dataPacket);
            }

            if (data.DownloadSpeed.show)
            {
                var dataPacket = new byte[8];
                dataPacket[0] = 0x00;
                dataPacket[1] = 0x00;
                dataPacket[2] = data.DownloadSpeed.type;
                dataPacket[3] = 0x04;
                BitConverter.GetBytes(Convert.ToInt32(data.DownloadSpeed.value.Value * 100d)).CopyTo(dataPacket, 4);
                Logger.LogInfo($"下载速度: {data.DownloadSpeed.value}");
                SendByteData(dataPacket);
            }


        }

        /// <summary>
        /// Sends text under value type 0x70 using the same 60-byte segmenting as the model strings.
        /// It returns false as soon as any segment fails to send, and true only if every packet was
        /// written.
        /// </summary>
        public bool SendCustomStr(string customStr)
        {
            if (customStr == null)
            {
                // A null argument is sent as empty text, which gives one 4-byte packet with
                // payload length 0.
                customStr = "";
            }
            byte valueType = 0x70;
            var customStrBytes = System.Text.Encoding.UTF8.GetBytes(customStr);
            int segmentLength = 60;

            // 检查长度是否需要分段发送
            if (customStrBytes.Length > segmentLength)
            {
                int segments = (int)Math.Ceiling(customStrBytes.Length / (double)segmentLength);
                for (int segmentIndex = 0; segmentIndex < segments; segmentIndex++)
                {
                    int offset = segmentIndex * segmentLength;
                    int currentLength = Math.Min(segmentLength, customStrBytes.Length - offset);
                    var dataPacket = new byte[currentLength + 4];
                    dataPacket[0] = 0x00;
                    dataPacket[1] = (byte)segmentIndex;
                    dataPacket[2] = valueType;
                    dataPacket[3] = (byte)currentLength;
                    Buffer.BlockCopy(customStrBytes, offset, dataPacket, 4, currentLength);
                    Logger.LogInfo("自定义字符串: " + customStr);
                    // The remaining segments are dropped after a failure, so the device may have
                    // received only the first pieces.
                    if (!SendByteData(dataPacket))return false;
                }
            }
            else
            {
                var dataPacket = new byte[customStrBytes.Length + 4];
                dataPacket[0] = 0x00;
                dataPacket[1] = 0x00;
                dataPacket[2] = valueType;
                dataPacket[3] = (byte)customStrBytes.Length;
                Buffer.BlockCopy(customStrBytes, 0, dataPacket, 4, customStrBytes.Length);
                Logger.LogInfo("自定义字符串: " + customStr);
                if (!SendByteData(dataPacket)) return false;
            }
            return true;
        }

        /// <summary>
        /// 发送灯光开关
        /// </summary>
        /// <param name="on">true 开启灯光；false 关闭灯光</param>
        /// <returns>是否发送成功</returns>
        public bool SendLightSwitch(bool on)
        {
            // 协议包格式：
            // 包头(2字节:0x00,0x00) | ValueType(1字节:0x80) | 数据长度(1字节:0x01) | 数据(1字节: 1=开/0=关)
            byte[] dataPacket =
            [
                0x00, 0x00,
                0x80,        
                0x01,        
                (byte)(on ? 0x01 : 0x00)
            ];
            // The payload byte is 1 for on and 0 for off, under value type 0x80.
            Logger.LogInfo("LightSwitch: " + (on ? "ON" : "OFF"));
            return SendByteData(dataPacket);
        }

        /// <summary>
        /// 发送灯光亮度
        /// </summary>
        /// <param name="brightness">亮度级别（例如 0-255 或设备自定义范围）</param>
        /// <returns>是否发送成功</returns>
        public bool SendLightBrightness(byte brightness)
        {
            // The brightness byte is passed through unchanged under value type 0x81; any range
            // check is left to the device.
            byte[] dataPacket =
            [
                0x00, 0x00,
                0x81,       
                0x01,      
                brightness
            ];
            Logger.LogInfo($"LightBrightness: {brightness}");
            return SendByteData(dataPacket);
        }

       
        /// <summary>
        /// Sends one raw selection byte under value type 0x82, logged as two-digit hex.
        /// </summary>
        public bool SendDisplaySelection(byte selectionValue)
        {
            byte[] dataPacket =
            [
                0x00, 0x00,
                0x82,        // ValueType = 0x82
                0x01,        // 数据长度 = 1
                selectionValue
            ];
            Logger.LogInfo($"DisplaySelection: 0x{selectionValue:X2}");
            return SendByteData(dataPacket);
        }
        
        /// <summary>
        /// Sends one mode byte under value type 0x90 without validating it.
        /// </summary>
        public bool SendLightMode(byte mode)
        {
            byte[] dataPacket =
            [
                0x00, 0x00,
                0x90,        // ValueType = 0x90
                0x01,        // 数据长度 = 1
                mode
            ];
            Logger.LogInfo($"LightMode: {mode}");
            return SendByteData(dataPacket);
        }

        /// <summary>
        /// Sends red, green and blue as a 3-byte payload, in that order, under value type 0x91.
        /// </summary>
        public bool SendLightColor(byte r, byte g, byte b)
        {
            byte[] dataPacket =
            [
                0x00, 0x00,
                0x91,        // ValueType = 0x91
                0x03,        // 数据长度 = 3
                r, g, b
            ];
            Logger.LogInfo($"LightColor: R={r} G={g} B={b}");
            return SendByteData(dataPacket);
        }

        /// <summary>
        /// Sends one effect index byte under value type 0x92.
        /// </summary>
        public bool SendRainbowEffect(byte effectIndex)
        {
            byte[] dataPacket =
            [
                0x00, 0x00,
                0x92,        // ValueType = 0x92
                0x01,        // 数据长度 = 1
                effectIndex
            ];
            Logger.LogInfo($"RainbowEffect index: {effectIndex}");
            return SendByteData(dataPacket);
        }



        /// <summary>
        /// Returns true only when the packet was written on the first try. Every failure path
        /// closes and reopens the device but does not resend, so the packet is lost and the
        /// caller's next cycle sends fresh data.
        /// </summary>
        public bool SendByteData(byte[] dataPacket)
        {
            // The packet is rendered as dash-separated hex up front, so every log line on success
            // or failure shows the exact bytes.
            string hex = BitConverter.ToString(dataPacket);
            try
            {
                if (TryWritePacket(dataPacket, hex))
                {
                    return true;
                }

                // The connected and open flags are logged so the reason for the failure shows up:
                // a missing handle, a disconnected device or a rejected write.
                bool deviceConnected = device != null && device.IsConnected;
                bool deviceOpen = device != null && device.IsOpen;
                Logger.LogInfo($"Failed to write data: {hex}; DeviceConnected={deviceConnected}; DeviceOpen={deviceOpen}. Reopening HID device and deferring retry to the next cycle.");

                // Closing first clears the handle, so OpenDevice starts from a fresh enumeration
                // even if the old handle was stale.
                CloseDevice();
                if (!OpenDevice())
                {
                    Logger.LogInfo("Reopen HID device failed after write failure: " + hex);
                    return false;
                }

                Logger.LogInfo("HID device reopened successfully after write failure. Retry is deferred to the next cycle.");
                DeviceReopened?.Invoke();
                // A successful reopen still returns false, because this packet was never
                // delivered.
                return false;
                
            }
            catch (Exception ex)
            {
                Logger.LogInfo("Failed to write data: " + hex);
                ex.LogExceptionWithCaller("Failed to write data");
                // The exception path reopens the same way and always returns false.
                CloseDevice();
                if (OpenDevice()) DeviceReopened?.Invoke();
                return false;
            }
        }

        /// <summary>
        /// Returns false without writing when there is no handle or the device is not connected,
        /// and false when the library's Write reports failure.
        /// </summary>
        private bool TryWritePacket(byte[] dataPacket, string hex)
        {

            if (device == null || !device.IsConnected)
            {
                return false;
            }
            if (!device.Write(dataPacket))
            {
                return false;
            }
            Logger.LogInfo("Data written successfully: " + hex);
            // Each successful write holds the calling thread for 40 ms. A SendData call that emits
            // 20 packets therefore blocks for at least 800 ms.
            Thread.Sleep(40);
            return true;
        }

   


    }
}
