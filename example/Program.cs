/*
 * The view name comes from the first argument, or "Example" when there is none. The same name goes
 * to every CaptureSettingsManager call, so all of them work on one view's stored settings. The
 * exit code is 1 when loading fails and 0 after printing.
 */
using System;
using DirectX.Capture;

namespace Example
{
    /// <summary>
    /// Saves the default capture settings for a view, updates its frame rate, loads the view back
    /// and prints it.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string view = args.Length > 0 ? args[0] : "Example";

            CaptureSettings settings = new CaptureSettings(new DefaultCaptureSettings());
            CaptureSettingsManager.SaveSettings(view, settings);
            CaptureSettingsManager.UpdateSetting(view, settings, CaptureSettingsEnum.FrameRate, 30.0);

            // LoadSettings takes this by ref and may replace it, since a load into null also
            // works.
            CaptureSettings loaded = new CaptureSettings();
            if (!CaptureSettingsManager.LoadSettings(view, ref loaded))
            {
                Console.WriteLine("The settings of view {0} could not be loaded.", view);
                return 1;
            }
            Console.WriteLine("View {0}: file type {1}, {2} fps, {3} x {4}, {5} Hz, {6}-bit samples, mute {7}",
                view, loaded.FileType, loaded.FrameRate, loaded.FrameSize.Width, loaded.FrameSize.Height,
                loaded.AudioSamplingRate, loaded.AudioSampleSize, loaded.Mute);
            return 0;
        }
    }
}
