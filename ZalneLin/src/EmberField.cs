/*
 * Scatters 46 small ellipses onto the canvas as embers, with position, size, color and opacity
 * drawn from a Random seeded by the seed argument, so equal arguments give the same field. When
 * animate is true, each ember also gets three endless animations that share one duration and start
 * offset: it rises, drifts sideways and fades in and out.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace ZalneLin;

/// <summary>
/// Launcher's ember field: most embers on the left and right quarters of the hero,
/// a few scattered across the whole width, orange/ember tones.
/// </summary>
public static class EmberField
{
    public static void Fill(Canvas canvas, double width, double height, bool animate, int seed = 7)
    {
        var random = new Random(seed);
        Color[] palette =
        [
            Color.FromRgb(255, 74, 42),
            Color.FromRgb(255, 122, 58),
            Color.FromRgb(255, 46, 30),
            Color.FromRgb(255, 160, 90),
        ];

        for (int i = 0; i < 46; i++)
        {
            var roll = random.NextDouble();
            // About 40% of rolls land in the left band and 40% in the right band, with the rest
            // anywhere. With width 1280, the left band is x 0–345.6 and the right band is
            // 896–1280.
            double x = roll < 0.4
                ? random.NextDouble() * width * 0.27           // sol çeyrek
                : roll < 0.8
                    ? width * 0.70 + random.NextDouble() * width * 0.30 // sağ çeyrek
                    : random.NextDouble() * width;                      // tüm genişlik
            // Embers start in the lower 80% of the height. With height 778, y runs from 155.6 to
            // 778.
            var y = height * 0.20 + random.NextDouble() * height * 0.8;
            var size = 1.2 + random.NextDouble() * 2.2;

            var ember = new Ellipse
            {
                Width = size,
                Height = size * (1 + random.NextDouble() * 0.6),
                Fill = new SolidColorBrush(palette[random.Next(palette.Length)]),
                Opacity = 0.35 + random.NextDouble() * 0.65,
                RenderTransform = new TranslateTransform(),
            };
            Canvas.SetLeft(ember, x);
            Canvas.SetTop(ember, y);
            canvas.Children.Add(ember);

            // Animated runs draw extra random numbers for each ember, so the same seed places
            // later embers differently than a static run does.
            if (!animate)
                continue;

            var duration = TimeSpan.FromSeconds(5 + random.NextDouble() * 7);
            // A negative begin time starts each animation partway through its cycle, so the embers
            // are out of step. For example, duration 8 s with begin −3 s shows the ember 3 s into
            // its cycle.
            var begin = TimeSpan.FromSeconds(-random.NextDouble() * duration.TotalSeconds);

            var rise = new DoubleAnimation(0, -(60 + random.NextDouble() * 140), duration)
            {
                RepeatBehavior = RepeatBehavior.Forever,
                BeginTime = begin,
            };
            var drift = new DoubleAnimation(0, (random.NextDouble() - 0.5) * 40, duration)
            {
                RepeatBehavior = RepeatBehavior.Forever,
                BeginTime = begin,
            };
            var twinkle = new DoubleAnimationUsingKeyFrames
            {
                Duration = duration,
                RepeatBehavior = RepeatBehavior.Forever,
                BeginTime = begin,
            };
            // Opacity rises from 0 to the ember's own opacity by 20%, holds until 70%, then
            // returns to 0. The rise therefore snaps back to its start while the ember is
            // invisible.
            twinkle.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(0)));
            twinkle.KeyFrames.Add(new LinearDoubleKeyFrame(ember.Opacity, KeyTime.FromPercent(0.2)));
            twinkle.KeyFrames.Add(new LinearDoubleKeyFrame(ember.Opacity, KeyTime.FromPercent(0.7)));
            twinkle.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(1)));

            ((TranslateTransform)ember.RenderTransform).BeginAnimation(TranslateTransform.YProperty, rise);
            ((TranslateTransform)ember.RenderTransform).BeginAnimation(TranslateTransform.XProperty, drift);
            ember.BeginAnimation(UIElement.OpacityProperty, twinkle);
        }
    }
}
