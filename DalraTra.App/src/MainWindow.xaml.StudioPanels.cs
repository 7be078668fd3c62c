/*
 * Holds one studio panel's key, content, column, dock-panel shell, optional window, and its
 * visible, floating and collapsed flags.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DalraTra.Core;

namespace DalraTra.App;

public partial class MainWindow
{
    private sealed class StudioPanel(string key, Border content, int column)
    {
        public readonly string Key = key;
        public readonly Border Content = content;
        public int Column = column;
        public readonly DockPanel Shell = new();
        public Window? Window;
        public bool Visible = true;
        public bool Floating, Collapsed;
        /// <summary>
        /// Rect takes x, y, width and height, so the default is a 700 by 600 area placed at
        /// 100,100.
        /// </summary>
        public Rect Bounds = new(100, 100, 700, 600);
    }
}
