// Stand-in for the material design themes package: Transitioner is a selector of slides whose commands move to
// the first or last slide; it animates nothing.
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace MaterialDesignThemes.Wpf.Transitions
{
    public class Transitioner : Selector
    {
        public static readonly RoutedCommand MoveFirstCommand = new RoutedCommand();

        public static readonly RoutedCommand MoveLastCommand = new RoutedCommand();

        public Transitioner()
        {
            CommandBindings.Add(new CommandBinding(MoveFirstCommand, (s, e) => SelectedIndex = 0));
            CommandBindings.Add(new CommandBinding(MoveLastCommand, (s, e) => SelectedIndex = Items.Count - 1));
        }
    }
}
