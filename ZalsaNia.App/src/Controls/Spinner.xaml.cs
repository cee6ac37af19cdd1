using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace ZalsaNia.App.Controls;

/// <summary>
/// Indeterminate loading ring: an arc that spins around its centre. Spins only
/// while visible, so it costs nothing once a screen is replaced.
/// </summary>
public partial class Spinner
{
    public Spinner()
    {
        InitializeComponent();
        IsVisibleChanged += OnIsVisibleChanged;
    }

    private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // A fresh animation is started each time the spinner becomes visible, so every showing
        // starts again from 0 degrees.
        if ((bool)e.NewValue)
        {
            Rotation.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1.1))
                {
                    RepeatBehavior = RepeatBehavior.Forever,
                });
        }
        else
        {
            // Passing null removes the animation, so a hidden spinner no longer runs a clock.
            Rotation.BeginAnimation(RotateTransform.AngleProperty, null);
        }
    }
}
