/*
 * xUnit tests of the editable and default capture settings and of CaptureSettingsManager's
 * per-view XML files. Each view name maps to its own file in the nbf data folder, and Dispose,
 * which xUnit runs after every test, removes the files the save tests write. The tests pin the
 * defaults, the translated refusal text, a round trip of every interface property, a one-value
 * update, and the no-file and wrong-type cases.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Reflection;
using DirectX.Capture;
using Torrimex.Navsuite.DataCommon;
using Xunit;

namespace DirectX.Capture.Tests
{
    public class CaptureSettingsTests : IDisposable
    {
        private static string SettingsFile(string view)
        {
            return Path.Combine(DataDirectoryHelper.CurrentSchemaCurrentPath(DataType.nbf), view + "USBCaptureSettings.xml");
        }

        public void Dispose()
        {
            // File.Delete does nothing for a missing file. TestsNoFile and TestsWrongType are left
            // out because their tests rely on those files never being written.
            File.Delete(SettingsFile("TestsSaveLoad"));
            File.Delete(SettingsFile("TestsUpdate"));
        }

        [Fact]
        public void EditableSettingsStartWithTheDefaults()
        {
            CaptureSettings settings = new CaptureSettings(new DefaultCaptureSettings());

            Assert.Equal(".wmv", settings.FileType);
            Assert.Equal(15.0, settings.FrameRate);
            Assert.Equal(new Size(320, 240), settings.FrameSize);
            Assert.Equal(44100, settings.AudioSamplingRate);
            Assert.Equal(16, settings.AudioSampleSize);
            Assert.False(settings.Mute);
        }

        [Fact]
        public void DefaultSettingsRefuseChangesWithTheTranslatedText()
        {
            // The expected message is the text the LT table holds, so a change to that key's text
            // breaks this test.
            NotImplementedException refused = Assert.Throws<NotImplementedException>(() => new DefaultCaptureSettings().FrameRate = 30.0);

            Assert.Equal("The default capture settings cannot be changed.", refused.Message);
        }

        [Fact]
        public void SavedSettingsLoadBackWithEveryValueIntoANewObject()
        {
            // Every value below is moved off its default, so a property that saving or loading
            // drops shows up as a mismatch.
            CaptureSettings saved = new CaptureSettings(new DefaultCaptureSettings());
            saved.Mute = true;
            saved.FileSize = 1048576;
            saved.VideoDevice = "USB Camera";
            saved.AudioDevice = "USB Microphone";
            saved.VideoCompressor = "Video Codec";
            saved.AudioCompressor = "Audio Codec";
            saved.FrameSize = new Size(640, 480);
            saved.AudioChannels = 2;
            saved.Pages = new ArrayList { "Video", "Audio" };

            CaptureSettingsManager.SaveSettings("TestsSaveLoad", saved);
            // Starts as null, so LoadSettings must create the object through the ref parameter.
            CaptureSettings loaded = null;

            Assert.True(CaptureSettingsManager.LoadSettings("TestsSaveLoad", ref loaded));
            // Reflection covers each property ICaptureSettings declares, including ones added
            // later, with no edit here.
            foreach (PropertyInfo property in typeof(ICaptureSettings).GetProperties())
            {
                Assert.Equal(property.GetValue(saved, null), property.GetValue(loaded, null));
            }
        }

        [Fact]
        public void UpdateSettingWritesTheOneValueToTheFile()
        {
            CaptureSettings settings = new CaptureSettings(new DefaultCaptureSettings());
            CaptureSettingsManager.SaveSettings("TestsUpdate", settings);

            CaptureSettingsManager.UpdateSetting("TestsUpdate", settings, CaptureSettingsEnum.FrameRate, 30.0);
            // A fresh object, so 30 can only come from the file; the unchanged 320 x 240 frame
            // size shows that the update kept the other saved values.
            CaptureSettings loaded = new CaptureSettings();

            Assert.True(CaptureSettingsManager.LoadSettings("TestsUpdate", ref loaded));
            Assert.Equal(30.0, loaded.FrameRate);
            Assert.Equal(new Size(320, 240), loaded.FrameSize);
        }

        [Fact]
        public void LoadSettingsOfAViewWithNoFileReturnsFalseAndKeepsTheSettings()
        {
            CaptureSettings settings = new CaptureSettings(new DefaultCaptureSettings());

            Assert.False(CaptureSettingsManager.LoadSettings("TestsNoFile", ref settings));
            Assert.Equal(15.0, settings.FrameRate);
            Assert.Equal(".wmv", settings.FileType);
        }

        [Fact]
        public void UpdateSettingWithAValueOfTheWrongTypeThrowsAndWritesNothing()
        {
            // FrameRate holds a double and gets a string. The File.Exists check then shows the
            // manager refused the value before writing.
            Assert.Throws<ArgumentException>(() =>
                CaptureSettingsManager.UpdateSetting("TestsWrongType", new CaptureSettings(), CaptureSettingsEnum.FrameRate, "30"));
            Assert.False(File.Exists(SettingsFile("TestsWrongType")));
        }
    }
}
