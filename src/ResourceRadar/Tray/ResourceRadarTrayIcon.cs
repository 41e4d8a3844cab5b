/*
 * Shows the application icon in the notification area with a context menu and a tooltip, and calls
 * the open callback on a left click. The tray icon takes ownership of the icon and the menu passed
 * to it and disposes them, along with the NotifyIcon, the first time Dispose is called.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ResourceRadar.Tray;

internal sealed class ResourceRadarTrayIcon : IDisposable
{
    private readonly NotifyIcon _notifyIcon;
    private readonly Icon _icon;
    private readonly ContextMenuStrip _menu;
    private readonly Action _onOpen;
    private bool _disposed;

    public ResourceRadarTrayIcon(Icon icon, ContextMenuStrip menu, string tooltip, Action onOpen)
    {
        _icon = icon;
        _menu = menu;
        _onOpen = onOpen;
        // Visible is set last in the initializer, so the icon appears with its image, menu and
        // tooltip already set.
        _notifyIcon = new NotifyIcon
        {
            Icon = icon,
            ContextMenuStrip = menu,
            Text = tooltip,
            Visible = true,
        };
        _notifyIcon.MouseClick += OnMouseClick;
    }

    private void OnMouseClick(object? sender, MouseEventArgs e)
    {
        // Only a left click opens the window; a right click shows the context menu through
        // ContextMenuStrip.
        if (e.Button == MouseButtons.Left)
        {
            _onOpen();
        }
    }

    public void Dispose()
    {
        // Dispose can be called more than once; only the first call frees anything.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _notifyIcon.MouseClick -= OnMouseClick;
        // Hiding the icon before disposing it takes it out of the notification area.
        _notifyIcon.Visible = false;
        _notifyIcon.Dispose();
        // The menu and icon came from the caller but are disposed here, so the caller must not use
        // them after Dispose.
        _menu.Dispose();
        _icon.Dispose();
    }
}
