/*
 * Drives a dot entirely through one dependency property. Its change callback shows the dot and
 * starts a 250 ms timer when the value turns true, or stops the timer and hides the dot when it
 * turns false. A XAML binding therefore takes the same path as the setter.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace AsystentDrukowania.Views
{
    /// <summary>
    /// A small dot that blinks while IsBlinking is true and is hidden otherwise.
    /// </summary>
    public sealed class Blinker : UserControl
    {
        public static readonly DependencyProperty IsBlinkingProperty = DependencyProperty.Register(
            nameof(IsBlinking), typeof(bool), typeof(Blinker), new PropertyMetadata(false, OnIsBlinkingChanged));

        private readonly Ellipse dot = new() { Width = 10, Height = 10, Opacity = 0, Fill = new SolidColorBrush(Colors.DodgerBlue) };
        private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(250) };

        public Blinker()
        {
            Content = dot;
            // Each tick inverts the opacity, so one full on-and-off blink takes two ticks, 500 ms.
            timer.Tick += (sender, e) => dot.Opacity = dot.Opacity > 0 ? 0 : 1;
        }

        public bool IsBlinking
        {
            get => (bool)GetValue(IsBlinkingProperty);
            set => SetValue(IsBlinkingProperty, value);
        }

        /// <summary>
        /// WinUI calls this only when the value actually changes, so setting true twice does not
        /// restart the timer.
        /// </summary>
        private static void OnIsBlinkingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Blinker blinker = (Blinker)d;
            bool blinking = (bool)e.NewValue;
            // Forced to 1 on start so blinking begins visible whatever the last tick left, and
            // forced to 0 on stop so the dot never stays lit.
            blinker.dot.Opacity = blinking ? 1 : 0;
            if (blinking) blinker.timer.Start();
            else blinker.timer.Stop();
        }
    }
}
