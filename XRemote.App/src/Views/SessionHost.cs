using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform;
using XRemote.App.Platform;

namespace XRemote.App.Views;

/// <summary>
/// 플랫폼 세션 표면의 네이티브 컨트롤을 창 안에 호스트한다. 표면이 네이티브 컨트롤을 만들지 않으면 빈 영역만 남는다.
/// </summary>
public sealed class SessionHost : NativeControlHost
{
    public static readonly StyledProperty<IPlatformSessionSurface?> SurfaceProperty =
        AvaloniaProperty.Register<SessionHost, IPlatformSessionSurface?>(nameof(Surface));

    /// <summary>
    /// Set only when the surface supplied a handle. It keeps the creating surface, so the control
    /// is destroyed through that surface even if Surface has changed since.
    /// </summary>
    private IPlatformSessionSurface? createdFor;
    private nint nativeControl;

    public SessionHost()
    {
        Focusable = true;
    }

    public IPlatformSessionSurface? Surface
    {
        get => GetValue(SurfaceProperty);
        set => SetValue(SurfaceProperty, value);
    }

    protected override IPlatformHandle CreateNativeControlCore(IPlatformHandle parent)
    {
        var surface = Surface;
        var handle = surface?.CreateNativeControl(parent.Handle) ?? 0;
        // A zero handle means the surface made no control, as does a null Surface.
        if (handle == 0)
        {
            // No native control from the surface: an empty platform child stands in.
            return base.CreateNativeControlCore(parent);
        }

        createdFor = surface;
        nativeControl = handle;
        // Surface cannot be null here, because only a surface can return a nonzero handle.
        return new PlatformHandle(handle, surface!.NativeHandleDescriptor);
    }

    protected override void DestroyNativeControlCore(IPlatformHandle control)
    {
        // Only the surface's own control goes back to it. A fallback child made by the base class
        // goes to the base destroy.
        if (createdFor is not null && control.Handle == nativeControl)
        {
            createdFor.DestroyNativeControl(nativeControl);
            createdFor = null;
            nativeControl = 0;
            return;
        }

        base.DestroyNativeControlCore(control);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var arranged = base.ArrangeOverride(finalSize);
        if (createdFor is not null)
        {
            // Layout is in device-independent units, but the native control is sized in pixels.
            // For example, width 800 at scaling 1.5 gives 1200. Max keeps a collapsed layout at
            // least one pixel.
            var scale = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1d;
            createdFor.ArrangeNativeControl(
                0,
                0,
                Math.Max(1, (int)Math.Round(arranged.Width * scale)),
                Math.Max(1, (int)Math.Round(arranged.Height * scale)));
            createdFor.Repaint();
        }

        return arranged;
    }

    protected override void OnGotFocus(FocusChangedEventArgs e)
    {
        base.OnGotFocus(e);
        // Forwards focus into the native control so keyboard input reaches the session.
        createdFor?.Focus();
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        createdFor?.Focus();
    }
}
