/*
 * A round joystick for free positioning. Dragging the knob raises Changed with its offset from the
 * centre, scaled so the rim is length 1 (down is positive Y); letting go recentres the knob and
 * raises a zero vector. The pad only reports; the route page's timer does the moving.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Fendator;

/// <summary>Round pad with a draggable knob that reports a vector of length at most 1.</summary>
public sealed class JoystickPad : Grid
{
    const double Radius = 60, Knob = 20;
    readonly TranslateTransform offset = new();
    public event Action<Vector>? Changed;

    public JoystickPad()
    {
        Width = Height = Radius * 2; Margin = new Thickness(0, 14, 0, 8);
        Children.Add(new Ellipse { Fill = new SolidColorBrush(Color.FromRgb(0xEE, 0xF3, 0xEF)), Stroke = new SolidColorBrush(Color.FromRgb(0xD5, 0xDE, 0xD8)), StrokeThickness = 1 });
        Children.Add(new Ellipse { Width = Knob * 2, Height = Knob * 2, Fill = new SolidColorBrush(Color.FromRgb(0x42, 0x67, 0x4F)), RenderTransform = offset });
        MouseLeftButtonDown += (_, e) => { CaptureMouse(); Drag(e.GetPosition(this)); };
        MouseMove += (_, e) => { if (IsMouseCaptured) Drag(e.GetPosition(this)); };
        MouseLeftButtonUp += (_, _) => ReleaseMouseCapture();
        // Losing the capture for any reason counts as letting go.
        LostMouseCapture += (_, _) => Report(new Vector());
    }

    void Drag(Point position)
    {
        var vector = (position - new Point(Radius, Radius)) / (Radius - Knob);
        if (vector.Length > 1) vector.Normalize();
        Report(vector);
    }

    void Report(Vector vector)
    {
        offset.X = vector.X * (Radius - Knob); offset.Y = vector.Y * (Radius - Knob);
        Changed?.Invoke(vector);
    }
}
