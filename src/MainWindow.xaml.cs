/*
 * Builds the main window: it binds to a MainViewModel, lists the default output device and then
 * each wave-out device by index, and records the microphone at 48 kHz, 16-bit mono in 20 ms
 * buffers. Each buffer is converted to floats and passed to the view model's engine. Closing the
 * window stops the session first, then the capture.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using NAudio.Wave;
using GuitarTrainerGUI.ViewModels;

namespace GuitarTrainerGUI
{
    public partial class MainWindow : Window
    {
        private readonly MainViewModel viewModel = new MainViewModel();
        private readonly WaveInEvent microphone = new WaveInEvent
        {
            WaveFormat = new WaveFormat(48000, 16, 1),
            BufferMilliseconds = 20
        };

        public MainWindow()
        {
            InitializeComponent();
            DataContext = viewModel;

            // -1 is the default device
            OutputDevices.Items.Add(new ComboBoxItem { Content = "Default", Tag = -1 });
            for (int i = 0; i < WaveInterop.waveOutGetNumDevs(); i++)
            {
                // The loop counter is passed as the device identifier, so each item's Tag is the
                // device index that GuitarSynth later receives.
                WaveInterop.waveOutGetDevCaps((IntPtr)i, out WaveOutCapabilities caps, Marshal.SizeOf<WaveOutCapabilities>());
                OutputDevices.Items.Add(new ComboBoxItem { Content = caps.ProductName, Tag = i });
            }
            OutputDevices.SelectedIndex = 0;

            // The engine listens all the time: feed it every microphone buffer as floats
            microphone.DataAvailable += (s, e) =>
            {
                // Each 16-bit sample takes two bytes, so the sample count is half of
                // BytesRecorded. Dividing by 32768 maps the samples into [-1, 1); for example,
                // 16384 becomes 0.5.
                var samples = new float[e.BytesRecorded / 2];
                for (int i = 0; i < samples.Length; i++)
                    samples[i] = BitConverter.ToInt16(e.Buffer, i * 2) / 32768f;
                viewModel.Engine.FeedAudio(samples);
            };
            microphone.StartRecording();

            // The session is stopped before recording stops, so the engine stops working before
            // its audio feed ends.
            Closing += (s, e) =>
            {
                viewModel.Stop();
                microphone.StopRecording();
                microphone.Dispose();
            };
        }

        private void Start_Click(object sender, RoutedEventArgs e) => viewModel.Start();
        private void Stop_Click(object sender, RoutedEventArgs e) => viewModel.Stop();
        private void Drill_Click(object sender, RoutedEventArgs e) => viewModel.StartDrill();
    }
}
