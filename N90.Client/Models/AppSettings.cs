/*
 * Holds the application's settings and saves them as indented camelCase JSON in a file under
 * CommonApplicationData, the same file SystemInfoDataService reads its sensor and adapter choices
 * from. The path is worked out once, when the type is first used, and that step also creates the
 * folder. Load returns a default instance whenever the file is missing, unreadable or null, while
 * Save writes the whole object and lets IO errors propagate. Properties absent from the file keep
 * their initialiser values after deserialisation.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Runtime.CompilerServices;
using N90.Shared;

namespace N90.Client.Models;

/// <summary>
/// BELVILIX N70应用程序设置类
/// 管理N70客户端的所有配置项，包括硬件监控、灯光控制等功能
/// </summary>
public class AppSettings // 类定义：N70客户端设置配置类
{
    /// <summary>
    /// A machine-wide folder, so every user account on the PC reads and writes the same file.
    /// </summary>
    private static string GetSettingsFilePath()
    {
        // 使用Common AppData存放配置文件
        string commonAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        string settingsDir = Path.Combine(commonAppDataPath, "BELVILIX", "N70");
        // CreateDirectory does nothing when the folder already exists, so calling it on every
        // start is harmless.
        Directory.CreateDirectory(settingsDir);
        return Path.Combine(settingsDir, "setting.json");
    }
    
    /// <summary>
    /// Static initialiser: the path is fixed, and the folder created, the first time AppSettings is
    /// touched. An exception from folder creation would surface as a TypeInitializationException.
    /// </summary>
    private static readonly string SettingsPath = GetSettingsFilePath();
    
    // 基础设置
    /// <summary>
    /// 是否禁用自动更新
    /// 控制应用程序是否自动检查和下载更新
    /// </summary>
    public bool DisableUpdating { get; set; } // 属性：禁用自动更新标志
    
    /// <summary>
    /// 是否自动启动
    /// 控制应用程序是否随系统开机自动启动
    /// </summary>
    public bool AutoLaunch { get; set; } = true; // 属性：开机自动启动标志，默认为true
    
    /// <summary>
    /// 启动延迟时间（秒）
    /// 应用程序启动后的延迟执行时间，避免系统启动时资源竞争
    /// </summary>
    public int DelayedStart { get; set; } = 12; // 属性：启动延迟秒数，默认12秒
    
    /// <summary>
    /// 是否显示消息框
    /// 控制程序启动和运行时是否显示提示信息
    /// </summary>
    public bool ShowMessageBox { get; set; } // 属性：消息显示开关
    
    // 硬件监控设置
    /// <summary>
    /// 是否自动检测CPU传感器
    /// 启用后程序将自动查找最适合的CPU温度传感器
    /// </summary>
    public bool AutoDetectCpu { get; set; } = true; // 属性：自动检测CPU传感器
    
    /// <summary>
    /// 是否自动检测GPU传感器
    /// 启用后程序将自动查找最适合的GPU温度传感器
    /// </summary>
    public bool AutoDetectGpu { get; set; } = true; // 属性：自动检测GPU传感器
    
    /// <summary>
    /// 是否自动检测内存传感器
    /// 启用后程序将自动查找内存相关的硬件信息
    /// </summary>
    public bool AutoDetectMemory { get; set; } = true; // 属性：自动检测内存传感器
    
    // 显示设置
    /// <summary>
    /// 是否使用华氏温度显示
    /// 控制温度显示单位，默认为摄氏度
    /// </summary>
    public bool Fahrenheit { get; set; } // 属性：温度单位选择
    
    /// <summary>
    /// 显示选择值
    /// 控制界面上要显示的信息类型和内容范围
    /// </summary>
    public int DisplaySelectionValue { get; set; } = 255; // 属性：显示内容选择值
    
    // 灯光设置
    /// <summary>
    /// 灯光设置
    /// 包含LED灯光的效果、颜色、亮度等配置信息
    /// </summary>
    public LightingSettings Lighting { get; set; } = new LightingSettings(); // 属性：灯光配置对象
    
    // 高级设置
    /// <summary>
    /// 是否启用兼容模式
    /// 启用后将使用更稳定但功能可能受限的运行模式
    /// </summary>
    public bool CompatibilityMode { get; set; } // 属性：兼容模式开关
    
    /// <summary>
    /// 是否禁用嵌入式OpenRGB
    /// 禁用后将使用外部OpenRGB服务而非内置实现
    /// </summary>
    public bool DisableEmbeddedOpenRgb { get; set; } // 属性：禁用内嵌OpenRGB标志
    
    /// <summary>
    /// 是否已完成首次启动配置
    /// </summary>
    public bool FirstLaunchCompleted { get; set; } // 属性：首次启动完成标志
    
    // 传感器选择配置属性
    // 使用JsonPropertyName确保JSON序列化/反序列化正确处理camelCase命名
    
    /// <summary>
    /// 选择的网络接口
    /// 指定要监控的网络接口名称，为空时自动选择
    /// </summary>
    [JsonPropertyName("selectedNetworkInterface")]
    public string SelectedNetworkInterface { get; set; } = string.Empty; // 属性：网络接口选择

    /// <summary>
    /// 选择的GPU传感器
    /// 指定要监控的GPU温度传感器名称
    /// </summary>
    [JsonPropertyName("selectedGpuSensor")]
    public string SelectedGpuSensor { get; set; } = string.Empty; // 属性：GPU传感器选择

    /// <summary>
    /// 选择的CPU温度传感器
    /// 指定要监控的CPU温度传感器名称
    /// </summary>
    [JsonPropertyName("selectedCpuTempSensor")]
    public string SelectedCpuTempSensor { get; set; } = string.Empty; // 属性：CPU温度传感器选择

    /// <summary>
    /// 选择的CPU电压传感器
    /// </summary>
    [JsonPropertyName("selectedCpuVoltageSensor")]
    public string SelectedCpuVoltageSensor { get; set; } = string.Empty; // 属性：CPU电压传感器选择

    /// <summary>
    /// 选择的CPU占用率传感器
    /// </summary>
    [JsonPropertyName("selectedCpuUsageSensor")]
    public string SelectedCpuUsageSensor { get; set; } = string.Empty; // 属性：CPU占用率传感器选择

    /// <summary>
    /// 选择的CPU风扇传感器
    /// 指定要监控的CPU散热风扇传感器名称
    /// </summary>
    [JsonPropertyName("selectedCpuFanSensor")]
    public string SelectedCpuFanSensor { get; set; } = string.Empty; // 属性：CPU风扇传感器选择

    /// <summary>
    /// 选择的水冷风扇传感器
    /// </summary>
    [JsonPropertyName("selectedPumpFanSensor")]
    public string SelectedPumpFanSensor { get; set; } = string.Empty; // 属性：水冷风扇传感器选择

    /// <summary>
    /// 选择的机箱风扇1传感器
    /// </summary>
    [JsonPropertyName("selectedCaseFan1Sensor")]
    public string SelectedCaseFan1Sensor { get; set; } = string.Empty; // 属性：机箱风扇1传感器选择

    /// <summary>
    /// 选择的机箱风扇2传感器
    /// </summary>
    [JsonPropertyName("selectedCaseFan2Sensor")]
    public string SelectedCaseFan2Sensor { get; set; } = string.Empty; // 属性：机箱风扇2传感器选择

    /// <summary>
    /// 选择的HDD硬盘传感器
    /// 指定要监控的硬盘温度传感器名称
    /// </summary>
    [JsonPropertyName("selectedHddSensor")]
    public string SelectedHddSensor { get; set; } = string.Empty; // 属性：HDD传感器选择
    
    /// <summary>
    /// 上次保存时间
    /// </summary>
    public DateTime LastSaved { get; set; } = DateTime.Now;
    
    /// <summary>
    /// 从配置文件加载设置
    /// 如果文件不存在或加载失败，将创建并返回默认设置实例
    /// </summary>
    /// <returns>AppSettings类型的配置对象</returns>
    public static AppSettings Load() // 方法：从文件加载配置
    {
        try
        {
            if (File.Exists(SettingsPath))
            {
                var json = File.ReadAllText(SettingsPath);
                // CamelCase must match Save's policy so that a key written as autoLaunch maps back
                // to AutoLaunch.
                var options = new JsonSerializerOptions
                {
                    WriteIndented = true,
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                };
                // A file holding just null deserialises to null and falls through to defaults;
                // keys left out keep initialiser values such as a DelayedStart of 12.
                var settings = JsonSerializer.Deserialize<AppSettings>(json, options);
                // An explicit null for lighting in the JSON overwrites the initialiser, hence the
                // reset before returning.
                if (settings != null)
                {
                    // 确保所有属性都有默认值
                    settings.Lighting ??= new LightingSettings();
                    return settings; // 返回加载成功的配置
                }
            }
        }
        catch (Exception)
        {
            // 加载失败时忽略异常，继续执行返回默认设置
        }
        
        // Reached on a missing file, a null result or any exception, including malformed JSON.
        return new AppSettings(); // 返回默认配置实例
    }

    
    /// <summary>
    /// 保存设置到文件
    /// 确保配置目录存在，并将当前配置对象序列化为JSON格式写入文件
    /// </summary>
    public void Save() // 方法：保存配置到文件
    {
        // 确保目录存在
        var directory = Path.GetDirectoryName(SettingsPath);
        // The static initialiser has already created the folder; this also recreates it if it was
        // deleted since then.
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }
        
        // Stamped before serialising, so the written file carries this save's time.
        LastSaved = DateTime.Now;
        
        // JSON序列化设置
        var options = new JsonSerializerOptions
        {
            WriteIndented = true, // 格式化输出，便于阅读
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };
        
        // 序列化并保存
        var json = JsonSerializer.Serialize(this, options);
        // Overwrites the file in place with no try/catch, so IO and permission errors reach the
        // caller.
        File.WriteAllText(SettingsPath, json);
    }
    
    /// <summary>
    /// 获取配置文件路径
    /// </summary>
    /// <returns>设置文件的完整路径</returns>
    public static string GetSettingsPath() // 方法：返回配置文件路径
    {
        // The same value for the whole process lifetime, since it was computed once.
        return SettingsPath; // 返回配置文件存储路径
    }
}
