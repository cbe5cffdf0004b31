using DirectX.Capture;
using Xunit;

namespace DirectX.Capture.Tests
{
    public class DeviceLookupTests
    {
        [Fact]
        public void WithoutDirectShowTheLookupAnswersNoDevices()
        {
            Assert.Empty(DsCaptureDev.VideoInputDeviceNames);
            Assert.Empty(DsCaptureDev.AudioInputDeviceNames);
            Assert.Null(DsCaptureDev.GetVideoInputDevices());
            Assert.Null(DsCaptureDev.FindVideoInputDevice("USB Camera", true));
            Assert.Null(DsCaptureDev.FindAudioInputDevice("USB Microphone", false));
            Assert.False(DsCaptureDev.IsVideoSyncPresent("USB Camera"));
        }
    }
}
