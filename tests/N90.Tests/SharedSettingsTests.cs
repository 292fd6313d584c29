/*
 * Checks that settings saved by one service instance reach separately created instances, and that
 * HardwareData keeps its values and type codes through a System.Text.Json round trip. The tests
 * share persisted settings, so the assembly attribute runs them one at a time.
 */
using System.Text.Json;
using N90.Shared;
using N90.Shared.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace N90.Tests
{
    public class SharedSettingsTests
    {
        [Fact]
        public void TemperatureUnitSavedByOneInstanceIsReadByAnother()
        {
            var writer = new TemperatureUnitService { UseFahrenheit = true };
            writer.SaveTemperatureUnitSetting();
            // A reader created after the save starts in Fahrenheit, so construction loads the
            // stored unit; code 1 goes with Fahrenheit.
            var reader = new TemperatureUnitService();
            Assert.True(reader.UseFahrenheit);
            Assert.Equal(1, reader.TemperatureCelsiusCode);

            writer.UseFahrenheit = false;
            writer.SaveTemperatureUnitSetting();
            // An existing instance keeps its loaded value after another instance saves; only
            // ApplyTemperatureUnitSetting re-reads it, turning the code to 0.
            Assert.True(reader.UseFahrenheit);
            reader.ApplyTemperatureUnitSetting();
            Assert.Equal(0, reader.TemperatureCelsiusCode);
        }

        [Fact]
        public void LanguageIsStoredAsItsCultureCodeAndSharedBetweenInstances()
        {
            new LanguageService().SetLanguage(Language.en_US);
            var reader = new LanguageService();
            Assert.Equal("en-US", reader.LoadLanguageSetting());
            Assert.Equal(Language.en_US, reader.GetCurrentLanguage());
            // GetString is static, so a language set through any instance changes the text every
            // caller gets.
            Assert.Equal("Detecting OpenRGB...", LanguageService.GetString("OpenRgbDetecting"));

            new LanguageService().SetLanguage(Language.zh_CN);
            Assert.Equal("zh-CN", reader.LoadLanguageSetting());
            Assert.NotEqual("Detecting OpenRGB...", LanguageService.GetString("OpenRgbDetecting"));
        }

        [Fact]
        public void HardwareDataRoundTripsThroughJsonWithItsTypeCodes()
        {
            var data = new HardwareData();
            data.CPUTemperature.value = 45.5f;
            data.CPUTemperature.show = true;
            data.UploadSpeed.value = 12.34;
            data.CustomString.value = "hello";

            var back = JsonSerializer.Deserialize<HardwareData>(JsonSerializer.Serialize(data))!;

            Assert.Equal(45.5f, back.CPUTemperature.value);
            Assert.True(back.CPUTemperature.show);
            // Type codes survive the round trip; GPUPower, never set, stays 0.
            Assert.Equal(0x10, back.CPUTemperature.type);
            Assert.Equal(12.34, back.UploadSpeed.value);
            Assert.Equal(0x70, back.CustomString.type);
            Assert.Equal("hello", back.CustomString.value);
            Assert.Equal(0f, back.GPUPower.value);
        }
    }
}
