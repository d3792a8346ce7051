using System.Windows;
using System.Windows.Controls;

namespace NorviVik.Controls
{
    /// <summary>
    /// On-screen keyboard for touch kiosks: digits when IsNumericOnly is set, letters otherwise,
    /// with backspace and Done. Keys type into TargetTextBox at its caret. On the letter layout,
    /// Shift makes the next character a capital, or the symbol above a digit on a US keyboard.
    /// </summary>
    public partial class VirtualKeyboardControl : UserControl
    {
        private const string Backspace = "⌫";
        private const string Done = "Done";
        private const string Space = "Space";
        private const string Shift = "⇧";
        private const string Digits = "1234567890";
        private const string ShiftedDigits = "!@#$%^&*()";

        private static readonly string[][] NumericRows =
        [
            ["1", "2", "3"],
            ["4", "5", "6"],
            ["7", "8", "9"],
            [Backspace, "0", Done]
        ];

        private static readonly string[][] LetterRows =
        [
            ["1", "2", "3", "4", "5", "6", "7", "8", "9", "0"],
            ["q", "w", "e", "r", "t", "y", "u", "i", "o", "p"],
            ["a", "s", "d", "f", "g", "h", "j", "k", "l", ":"],
            ["z", "x", "c", "v", "b", "n", "m", ".", "/", "-"],
            [Shift, "_", "@", Space, Backspace, Done]
        ];

        private bool _isNumericOnly;
        private bool _isShifted;

        /// <summary>
        /// Raised when the Done key is pressed
        /// </summary>
        public event EventHandler? DonePressed;

        public VirtualKeyboardControl()
        {
            InitializeComponent();
            BuildKeys();
        }

        /// <summary>
        /// The text box that receives the typed characters
        /// </summary>
        public TextBox? TargetTextBox { get; set; }

        /// <summary>
        /// When set, only characters it accepts are typed
        /// </summary>
        public Func<char, bool>? CharacterFilter { get; set; }

        public bool IsNumericOnly
        {
            get => _isNumericOnly;
            set
            {
                if (_isNumericOnly != value)
                {
                    _isNumericOnly = value;
                    BuildKeys();
                }
            }
        }

        public bool IsKeyboardVisible
        {
            get => Visibility == Visibility.Visible;
            set => Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }

        private void BuildKeys()
        {
            KeyRowsPanel.Children.Clear();
            foreach (var row in _isNumericOnly ? NumericRows : LetterRows)
            {
                var rowPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
                foreach (var key in row)
                {
                    // Keys never take focus, so the target text box keeps its caret.
                    var button = new Button
                    {
                        Content = Shifted(key),
                        Focusable = false,
                        MinWidth = key == Space ? 240 : 64,
                        Height = 56,
                        Margin = new Thickness(3),
                        FontSize = 22
                    };
                    button.Click += (_, _) => OnKey(key);
                    rowPanel.Children.Add(button);
                }

                KeyRowsPanel.Children.Add(rowPanel);
            }
        }

        private void OnKey(string key)
        {
            switch (key)
            {
                case Done:
                    DonePressed?.Invoke(this, EventArgs.Empty);
                    break;
                case Backspace:
                    DeleteBeforeCaret();
                    break;
                case Space:
                    Type(' ');
                    break;
                case Shift:
                    _isShifted = !_isShifted;
                    BuildKeys();
                    break;
                default:
                    Type(Shifted(key)[0]);
                    break;
            }
        }

        /// <summary>
        /// What a key types: itself, or with Shift on a letter layout its capital or digit symbol.
        /// </summary>
        private string Shifted(string key)
        {
            if (!_isShifted || _isNumericOnly || key.Length != 1)
            {
                return key;
            }

            int digit = Digits.IndexOf(key[0]);
            return digit >= 0 ? ShiftedDigits[digit].ToString() : key.ToUpperInvariant();
        }

        private void Type(char character)
        {
            if (TargetTextBox == null || (CharacterFilter != null && !CharacterFilter(character)))
            {
                return;
            }

            var start = TargetTextBox.SelectionStart;
            TargetTextBox.Text = TargetTextBox.Text.Remove(start, TargetTextBox.SelectionLength).Insert(start, character.ToString());
            TargetTextBox.CaretIndex = start + 1;

            if (_isShifted)
            {
                _isShifted = false;
                BuildKeys();
            }
        }

        private void DeleteBeforeCaret()
        {
            if (TargetTextBox == null)
            {
                return;
            }

            var start = TargetTextBox.SelectionStart;
            var length = TargetTextBox.SelectionLength;
            if (length == 0 && start > 0)
            {
                start--;
                length = 1;
            }

            TargetTextBox.Text = TargetTextBox.Text.Remove(start, length);
            TargetTextBox.CaretIndex = start;
        }
    }
}
