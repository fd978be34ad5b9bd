/*
 * Builds a WPF card: a header grid with a round badge, an upper-cased title, an optional status
 * pill and, when collapsible, a chevron, then a hint line and the Body panel. Callers place Root
 * in a layout and fill Body, since the card adds nothing to Body itself. SetPill and SetHint hide
 * their element whenever they get null or empty text. IsOpen keeps Body's visibility and the
 * chevron's rotation in step.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Ralnolia
{
    internal sealed class Card
    {
        /// <summary>
        /// Outermost element: a bordered, rounded panel with a 10-unit bottom margin so stacked
        /// cards keep a gap.
        /// </summary>
        public readonly Border Root;
        public readonly StackPanel Body;
        private readonly Border pill;
        private readonly TextBlock pillText;
        private readonly TextBlock hint;
        private readonly Path chevron;
        /// <summary>
        /// Starts true to match Body, which is created visible.
        /// </summary>
        private bool open = true;

        public Card(string badge, string title, bool collapsible)
        {
            // Columns: badge (auto), title (takes the remaining width and trims with an ellipsis),
            // pill (auto), chevron (auto, filled only when collapsible).
            var header = new Grid();
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var mark = new TextBlock
            {
                Text = badge, FontFamily = Theme.Display, FontSize = 10, Foreground = Theme.Ivory,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            };
            var markBox = new Border
            {
                Width = 22, Height = 22, CornerRadius = new CornerRadius(11), Background = Theme.Navy,
                Child = mark, Margin = new Thickness(0, 0, 9, 0)
            };
            header.Children.Add(markBox);

            // Throws if title is null, since ToUpperInvariant is called on it.
            var heading = new TextBlock
            {
                Text = title.ToUpperInvariant(), FontFamily = Theme.Display, FontSize = 10.5,
                Foreground = Theme.Navy, VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(heading, 1);
            header.Children.Add(heading);

            // Starts empty and collapsed; SetPill fills and shows it.
            pill = Theme.Pill("", Tone.Neutral, out pillText);
            pill.Visibility = Visibility.Collapsed;
            pill.Margin = new Thickness(6, 0, 0, 0);
            Grid.SetColumn(pill, 2);
            header.Children.Add(pill);

            var page = new StackPanel();
            page.Children.Add(header);

            // The left margin of 31 equals the badge width 22 plus its right margin 9, so the hint
            // lines up under the title.
            hint = new TextBlock
            {
                FontSize = 11.5, Foreground = Theme.Muted, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(31, 4, 0, 0), Visibility = Visibility.Collapsed
            };
            page.Children.Add(hint);

            Body = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
            page.Children.Add(Body);

            if (collapsible)
            {
                // The path draws a V from (0,0) down to (5,5) and up to (10,0); rotating it about
                // its centre flips it.
                chevron = new Path
                {
                    Data = Geometry.Parse("M0 0 L5 5 L10 0"), Stroke = Theme.Navy, StrokeThickness = 1.6,
                    StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                    Margin = new Thickness(10, 0, 2, 0), VerticalAlignment = VerticalAlignment.Center,
                    RenderTransformOrigin = new Point(0.5, 0.5)
                };
                Grid.SetColumn(chevron, 3);
                header.Children.Add(chevron);

                header.Background = Brushes.Transparent; // makes the whole header clickable
                header.Cursor = Cursors.Hand;
                header.MouseLeftButtonUp += (s, e) => IsOpen = !IsOpen;
                // Runs the setter once so the chevron starts rotated 180 degrees to match the open
                // Body.
                IsOpen = true;
            }

            Root = new Border
            {
                Child = page, Background = Theme.CardFill, BorderBrush = Theme.Rule,
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 11, 12, 12), Margin = new Thickness(0, 0, 0, 10)
            };
        }

        public bool IsOpen
        {
            get { return open; }
            // Closing collapses Body so it takes no layout space; the chevron turns to 180 degrees
            // when open and 0 when closed. Without a chevron, only Body changes.
            set
            {
                open = value;
                Body.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
                if (chevron != null) chevron.RenderTransform = new RotateTransform(open ? 180 : 0);
            }
        }

        /// <summary>
        /// Null text is stored as empty, and Theme.Paint gets the pill and its text for the tone;
        /// empty text keeps the pill hidden.
        /// </summary>
        public void SetPill(string text, Tone tone)
        {
            pillText.Text = text ?? "";
            Theme.Paint(pill, pillText, tone);
            pill.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        public void SetHint(string text)
        {
            hint.Text = text ?? "";
            hint.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}
