/*
 * Declares the window's keyboard-driven actions as shared routed UI commands that XAML bindings
 * and menu items can refer to. Each command passes one string as both its text and its name, has
 * Commands as its owner type, and carries exactly one key gesture, so pressing that key
 * combination runs the same handler as the bound menu or button.
 */
using System.Windows.Input;

namespace XView
{
    public static class Commands
    {
        /// <summary>
        /// Alt+F4 is attached to the Exit command, so the key combination goes through whatever
        /// handler is bound to Exit.
        /// </summary>
        public static readonly RoutedUICommand Exit         = new RoutedUICommand("Exit", "Exit", typeof(Commands), new InputGestureCollection { 
            new KeyGesture(Key.F4, ModifierKeys.Alt) 
        });
        /// <summary>
        /// Ctrl+A, Ctrl+F, Ctrl+S and Ctrl+D cover the four C11 and sending commands.
        /// </summary>
        public static readonly RoutedUICommand C11          = new RoutedUICommand("C11", "C11", typeof(Commands), new InputGestureCollection { 
            new KeyGesture(Key.A, ModifierKeys.Control) 
        });
        public static readonly RoutedUICommand C11Around    = new RoutedUICommand("C11Around", "C11Around", typeof(Commands), new InputGestureCollection { 
            new KeyGesture(Key.F, ModifierKeys.Control) 
        });
        public static readonly RoutedUICommand StopSending  = new RoutedUICommand("StopSending", "StopSending", typeof(Commands), new InputGestureCollection{
            new KeyGesture(Key.S, ModifierKeys.Control)
        });
        public static readonly RoutedUICommand AutoC11      = new RoutedUICommand("AutoC11", "AutoC11", typeof(Commands), new InputGestureCollection{
            new KeyGesture(Key.D, ModifierKeys.Control)
        });
        /// <summary>
        /// The function-key commands use Ctrl with F1, F2, F3 and F5; F4 is used only with Alt, by
        /// Exit.
        /// </summary>
        public static readonly RoutedUICommand Connect      = new RoutedUICommand("Connect", "Connect", typeof(Commands), new InputGestureCollection{
            new KeyGesture(Key.F1, ModifierKeys.Control)
        });
        public static readonly RoutedUICommand OpenIni      = new RoutedUICommand("OpenIni", "OpenIni", typeof(Commands), new InputGestureCollection{
            new KeyGesture(Key.F2, ModifierKeys.Control)
        });
        public static readonly RoutedUICommand OpenC12      = new RoutedUICommand("OpenС12", "OpenС12", typeof(Commands), new InputGestureCollection{
            new KeyGesture(Key.F3, ModifierKeys.Control)
        });
        public static readonly RoutedUICommand LoadTile     = new RoutedUICommand("LoadTile", "LoadTile", typeof(Commands), new InputGestureCollection{
            new KeyGesture(Key.F5, ModifierKeys.Control)
        });
        /// <summary>
        /// Ctrl+Z and Ctrl+X belong to the two client commands.
        /// </summary>
        public static readonly RoutedUICommand ClientC12    = new RoutedUICommand("ClientC12", "ClientC12", typeof(Commands), new InputGestureCollection{
            new KeyGesture(Key.Z, ModifierKeys.Control)
        });
        public static readonly RoutedUICommand ClientC11    = new RoutedUICommand("ClientC11", "ClientC11", typeof(Commands), new InputGestureCollection{
            new KeyGesture(Key.X, ModifierKeys.Control)
        });
    }
}
