/*
 * Drives a WPF progress bar whose 0–100 range is split evenly between work steps and seconds of
 * waiting. Callers raise the internal handlers: each step or waited second adds one step, an error
 * turns the bar red, and finishing sets it to 100. A Color change is re-announced as a Foreground
 * change so bindings refresh the brush.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Media;

namespace Gartenia.Tools.TachoSync.Configurator.ViewModel
{
    public class ProgressBarViewModel : NotifyableBase
    {
        private readonly double stepSize;

        private double stepValue;
        private Color color;

        internal EventHandler<WaitEventArgs> Wait { get; set; }
        internal EventHandler StepForward { get; set; }
        internal EventHandler Error { get; set; }
        internal EventHandler Finished { get; set; }

        public double Value
        {
            get => stepValue;
            set
            {
                stepValue = value;
                NotifyPropertyChanged(nameof(Value));
            }
        }

        public Brush Foreground => new SolidColorBrush(color);

        public Color Color
        {
            get => color;
            set
            {
                color = value;
                NotifyPropertyChanged(nameof(Color));
            }
        }

        public ProgressBarViewModel(int workSteps, int totalWaitTimeSeconds)
        {
            color = Color.FromRgb(113, 151, 202);
            // For example, 3 work steps and 7 wait seconds give a step of 10.
            stepSize = 100d / (workSteps + totalWaitTimeSeconds);

            // The async lambda returns at once, so raising Wait does not block while the later
            // ticks run.
            Wait += async (s, e) => await WaitAsync(e.WaitTime);
            StepForward += (s, e) => Value += stepSize;
            Error += (s, e) => Color = Color.FromRgb(191, 7, 7);
            // Setting 100 directly covers any rounding left in the summed steps.
            Finished += (s, e) => Value = 100;

            PropertyChanged += HandlePropertyChanged;
        }

        private void HandlePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Color))
            {
                NotifyPropertyChanged(nameof(Foreground));
            }
        }

        private async Task WaitAsync(int limit)
        {
            for (int i = 0; i < limit; i++)
            {
                // A wait of n seconds adds n steps, one per second.
                await Task.Delay(1000);
                StepForward(this, EventArgs.Empty);
            }
        }

        internal class WaitEventArgs : EventArgs
        {
            private readonly int waitTime;

            internal int WaitTime => waitTime;

            internal WaitEventArgs(int waitTimeSeconds)
            {
                waitTime = waitTimeSeconds;
            }
        }
    }
}
