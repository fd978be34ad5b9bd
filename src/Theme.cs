/*
 * Builds the app's shared WPF look once, in the static constructor, and hands it out as frozen
 * brushes, font families and ready-made Style objects that screens assign to their controls. The
 * button and input styles carry code-built control templates whose triggers react to hover,
 * keyboard focus, press and the disabled state. Factory methods build the brand mark, the
 * wordmark, badges, chips and small labels from the same palette. Pill and Paint share one
 * tone-to-colour mapping, so a badge can be recoloured after it is created. Note wraps a
 * collapsible tinted strip and keeps its own tone mapping, applied each time Show is called.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Ralnolia
{
    // Design system for the app: navy + ivory + gold. All colors, fonts and
    // control styles live here so every screen shares one look.
    // OwlMark / Wordmark / Pill build the brand pieces.
    internal static class Theme
    {
        // Brand palette.
        public static readonly Brush Navy = Hex("#0E1A2B");
        /// <summary>
        /// These initializers run in declaration order before the static constructor body, so every
        /// brush exists by the time the constructor builds styles from it. Each brush is frozen by
        /// Hex, so one instance can be shared by any number of elements and threads.
        /// </summary>
        public static readonly Brush Midnight = Hex("#0A1320");
        public static readonly Brush NavyRaised = Hex("#1B2A42");     // hover on navy
        public static readonly Brush NavySelected = Hex("#1C2B44");   // ghost press
        public static readonly Brush NavyLine = Hex("#22344F");       // ghost border
        public static readonly Brush Ivory = Hex("#F5F1E6");
        public static readonly Brush CardFill = Hex("#FFFDF8");
        public static readonly Brush TableHead = Hex("#EFEADC");      // parchment grid headers
        public static readonly Brush Rule = Hex("#D9D1BC");
        public static readonly Brush Gold = Hex("#D4AF37");
        public static readonly Brush GoldHover = Hex("#E2C25A");
        public static readonly Brush GoldTint = Hex("#F6EBC6");
        public static readonly Brush Bronze = Hex("#7A5F14");
        public static readonly Brush Slate = Hex("#8E97A8");
        public static readonly Brush OnNavy = Hex("#C2C9D4");         // secondary text on Navy
        public static readonly Brush OnNavySoft = Hex("#B7BECB");
        public static readonly Brush Muted = Hex("#4A5468");

        // The three signal colors.
        public static readonly Brush OkText = Hex("#2F6B3A");
        public static readonly Brush OkFill = Hex("#E4EFE2");
        /// <summary>
        /// Same colour string as Bronze, but a separate frozen brush, so the two can be changed
        /// independently.
        /// </summary>
        public static readonly Brush WarnText = Hex("#7A5F14");
        public static readonly Brush WarnFill = Hex("#FBF3DC");
        public static readonly Brush ErrorText = Hex("#9B2C20");
        public static readonly Brush ErrorFill = Hex("#FBE4E1");

        // crimson with an orange cast.
        public static readonly Brush LowOnNavy = Hex("#E0796B");

        // Display = Michroma (the wordmark face), Body = Archivo (UI), loaded
        // from the fonts folder next to the EXE; Segoe UI is the fallback.
        public static readonly FontFamily Display;
        /// <summary>
        /// Both families are assigned only in the static constructor, which may set a static
        /// readonly field more than once.
        /// </summary>
        public static readonly FontFamily Body;

        // ---- control styles ---------------------------------------------
        public static readonly Style PrimaryButton;   // navy, the default action
        public static readonly Style GoldButton;      // the brand action
        public static readonly Style SecondaryButton; // white with a rule border
        public static readonly Style GhostButton;     // transparent, on navy
        public static readonly Style InputBox;
        public static readonly Style InputPassword;
        public static readonly Style Combo;
        public static readonly Style Check;
        public static readonly Style GridHeader;      // parchment column headers
        public static readonly Style GridCell;        // gold selection, no focus box

        /// <summary>
        /// Runs once, before the first use of any Theme member. An exception escaping from here
        /// would leave the whole type unusable, which is why the font lookup is wrapped in
        /// try/catch.
        /// </summary>
        static Theme()
        {
            // Segoe UI is set first so that if anything in the try block throws, both families
            // keep this fallback.
            Display = Body = new FontFamily("Segoe UI");
            try
            {
                // If the assembly location yields no directory, the ?? "" leaves the relative path
                // "fonts". The Uri constructor below then cannot build an absolute URI and throws,
                // and the catch keeps the fallback.
                string fonts = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(Theme).Assembly.Location) ?? "", "fonts");
                // The trailing separator makes the URI name a folder. Without it, "./" would
                // resolve against the folder's parent.
                Uri dir = new Uri(fonts + System.IO.Path.DirectorySeparatorChar);
                // The font string names a location relative to dir, then a family after '#'. The
                // comma-separated Segoe UI entry is the fallback WPF uses when the named face
                // cannot be found.
                Display = new FontFamily(dir, "./#Michroma, Segoe UI");
                Body = new FontFamily(dir, "./#Archivo, Segoe UI");
            }
            catch (Exception) { }

            // The arguments are fill, hover, pressed, text and edge. For GoldButton: gold fill,
            // lighter gold on hover, bronze while pressed, navy text and a gold border.
            PrimaryButton = ButtonStyle(Navy, NavyRaised, Midnight, Ivory, Navy);
            GoldButton = ButtonStyle(Gold, GoldHover, Bronze, Navy, Gold);
            SecondaryButton = ButtonStyle(CardFill, TableHead, Rule, Navy, Rule);
            // Transparent rather than a null background, so the whole button area still hit-tests
            // on hover and click.
            GhostButton = ButtonStyle(Brushes.Transparent, NavyRaised, NavySelected, Ivory, NavyLine);

            InputBox = InputStyle(typeof(TextBox));
            InputPassword = InputStyle(typeof(PasswordBox));

            Combo = new Style(typeof(ComboBox));
            // The 30d literal must be a double because MinHeight is a double property. A Setter
            // value of the wrong type, such as int 30, is rejected when the style is used.
            Combo.Setters.Add(new Setter(ComboBox.MinHeightProperty, 30d));
            Combo.Setters.Add(new Setter(ComboBox.PaddingProperty, new Thickness(8, 5, 8, 5)));
            Combo.Setters.Add(new Setter(ComboBox.ForegroundProperty, Navy));
            Combo.Setters.Add(new Setter(ComboBox.BorderBrushProperty, Rule));
            Combo.Setters.Add(new Setter(ComboBox.VerticalContentAlignmentProperty, VerticalAlignment.Center));

            Check = new Style(typeof(CheckBox));
            Check.Setters.Add(new Setter(CheckBox.ForegroundProperty, Navy));
            Check.Setters.Add(new Setter(CheckBox.BorderBrushProperty, Slate));
            Check.Setters.Add(new Setter(CheckBox.VerticalContentAlignmentProperty, VerticalAlignment.Center));
            Check.Setters.Add(new Setter(CheckBox.CursorProperty, Cursors.Hand));
            // While disabled the checkbox fades to half opacity; no other setter changes.
            Trigger checkOff = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
            checkOff.Setters.Add(new Setter(UIElement.OpacityProperty, 0.5));
            Check.Triggers.Add(checkOff);

            // The default DataGrid chrome reads as Excel; these two make it a
            // parchment table with a gold band on the selected row.
            GridHeader = new Style(typeof(DataGridColumnHeader));
            GridHeader.Setters.Add(new Setter(Control.BackgroundProperty, TableHead));
            GridHeader.Setters.Add(new Setter(Control.ForegroundProperty, Navy));
            GridHeader.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
            GridHeader.Setters.Add(new Setter(Control.FontSizeProperty, 11.5));
            GridHeader.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6, 6, 6, 6)));
            GridHeader.Setters.Add(new Setter(Control.BorderBrushProperty, Rule));
            // The border is drawn on the right and bottom only, so neighbouring headers share one
            // line instead of doubling it.
            GridHeader.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0, 0, 1, 1)));

            GridCell = new Style(typeof(DataGridCell));
            GridCell.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
            GridCell.Setters.Add(new Setter(Control.ForegroundProperty, Navy));
            // A null FocusVisualStyle removes the dashed focus rectangle that would otherwise
            // surround the current cell.
            GridCell.Setters.Add(new Setter(Control.FocusVisualStyleProperty, null));
            // Style triggers outrank the default theme's selection colours, so a selected cell
            // shows a GoldTint fill with Navy text. The border brush matches the fill, so no edge
            // shows.
            Trigger selected = new Trigger { Property = DataGridCell.IsSelectedProperty, Value = true };
            selected.Setters.Add(new Setter(Control.BackgroundProperty, GoldTint));
            selected.Setters.Add(new Setter(Control.ForegroundProperty, Navy));
            selected.Setters.Add(new Setter(Control.BorderBrushProperty, GoldTint));
            GridCell.Triggers.Add(selected);
        }

        /// <summary>
        /// ColorConverter accepts strings such as "#RRGGBB" and throws on one it cannot parse.
        /// Because the fields above call this during type initialization, one bad literal would
        /// break every use of Theme. A frozen brush is immutable, and changing it afterwards
        /// throws.
        /// </summary>
        public static Brush Hex(string hex)
        {
            SolidColorBrush brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Replaces the button's whole template with a rounded Border named "bd" around a centred
        /// ContentPresenter. The border's fill, brush and thickness are template-bound to the
        /// Button's own properties, so the setters and triggers below change the Button's
        /// properties rather than targeting "bd".
        /// </summary>
        private static Style ButtonStyle(Brush fill, Brush hover, Brush pressed, Brush text, Brush edge)
        {
            FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border), "bd");
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            border.SetValue(Border.SnapsToDevicePixelsProperty, true);
            FrameworkElementFactory content = new FrameworkElementFactory(typeof(ContentPresenter));
            // The button's Padding becomes the presenter's margin, so the default of 14,7,14,7
            // spaces the content inside the border.
            content.SetValue(ContentPresenter.MarginProperty, new TemplateBindingExtension(Control.PaddingProperty));
            content.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            // With access keys off, an underscore in the button's content is shown as typed rather
            // than marking a keyboard shortcut.
            content.SetValue(ContentPresenter.RecognizesAccessKeyProperty, false);
            border.AppendChild(content);

            Style style = new Style(typeof(Button)) { Setters =
            {
                new Setter(Control.TemplateProperty, new ControlTemplate(typeof(Button)) { VisualTree = border }),
                new Setter(Control.BackgroundProperty, fill),
                new Setter(Control.ForegroundProperty, text),
                new Setter(Control.BorderBrushProperty, edge),
                new Setter(Control.BorderThicknessProperty, new Thickness(1)),
                new Setter(Control.PaddingProperty, new Thickness(14, 7, 14, 7)),
                new Setter(Control.FontWeightProperty, FontWeights.SemiBold),
                new Setter(Control.FontSizeProperty, 12.5),
                new Setter(FrameworkElement.MinHeightProperty, 32d),
                new Setter(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left),
                new Setter(FrameworkElement.CursorProperty, Cursors.Hand),
                new Setter(FrameworkElement.FocusVisualStyleProperty, null)
            } };
            Trigger hot = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hot.Setters.Add(new Setter(Control.BackgroundProperty, hover));
            style.Triggers.Add(hot);
            // Keyboard focus paints the border Gold so the focused button
            // stays visible.
            Trigger focused = new Trigger { Property = UIElement.IsKeyboardFocusedProperty, Value = true };
            focused.Setters.Add(new Setter(Control.BorderBrushProperty, Gold));
            style.Triggers.Add(focused);
            // Added after the hover trigger. When both are active, the later trigger's Background
            // wins, so a pressed button shows the pressed brush rather than the hover brush.
            Trigger down = new Trigger { Property = ButtonBase.IsPressedProperty, Value = true };
            down.Setters.Add(new Setter(Control.BackgroundProperty, pressed));
            style.Triggers.Add(down);
            // Fades a disabled button to 0.45 opacity and swaps the Hand cursor set above back to
            // the arrow.
            Trigger off = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
            off.Setters.Add(new Setter(UIElement.OpacityProperty, 0.45));
            off.Setters.Add(new Setter(FrameworkElement.CursorProperty, Cursors.Arrow));
            style.Triggers.Add(off);
            return style;
        }

        /// <summary>
        /// Builds a template for TextBox or PasswordBox. Both controls look for a ScrollViewer
        /// named PART_ContentHost to host their editing surface; under any other name, no text
        /// would be shown or edited.
        /// </summary>
        private static Style InputStyle(Type type)
        {
            FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border), "bd");
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            border.SetValue(Border.SnapsToDevicePixelsProperty, true);
            FrameworkElementFactory host = new FrameworkElementFactory(typeof(ScrollViewer), "PART_ContentHost");
            // Not focusable, so Tab does not stop on the scroll viewer as a separate element.
            host.SetValue(UIElement.FocusableProperty, false);
            // Hidden, unlike Disabled, keeps scrolling possible. Text longer than the box still
            // scrolls with the caret, just without visible bars.
            host.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Hidden);
            host.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Hidden);
            host.SetValue(ScrollViewer.MarginProperty, new TemplateBindingExtension(Control.PaddingProperty));
            host.SetValue(ScrollViewer.VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(host);

            ControlTemplate template = new ControlTemplate(type) { VisualTree = border };
            Trigger hot = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            // These are template triggers aimed at "bd" through TargetName. They override the
            // border's template-bound brush while active, but leave the control's own BorderBrush
            // at Rule.
            hot.Setters.Add(new Setter(Border.BorderBrushProperty, Slate, "bd"));
            template.Triggers.Add(hot);
            // Added after the hover trigger, so a focused field stays gold while hovered. The
            // thicker border shrinks the text area by a quarter pixel on each side while focused,
            // since the Padding stays the same.
            Trigger focus = new Trigger { Property = UIElement.IsKeyboardFocusWithinProperty, Value = true };
            focus.Setters.Add(new Setter(Border.BorderBrushProperty, Gold, "bd"));
            focus.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(1.5), "bd"));
            template.Triggers.Add(focus);
            Trigger off = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
            // Only the border element fades, to 0.55 opacity, rather than the control itself.
            off.Setters.Add(new Setter(UIElement.OpacityProperty, 0.55, "bd"));
            template.Triggers.Add(off);

            // The caret and selection brush properties below are declared separately on
            // PasswordBox and TextBoxBase. The style must use the one that belongs to its target
            // type. For example, InputStyle(typeof(PasswordBox)) sets password true and uses
            // PasswordBox.CaretBrushProperty.
            bool password = type == typeof(PasswordBox);
            Style style = new Style(type) { Setters =
            {
                new Setter(Control.TemplateProperty, template),
                new Setter(Control.BackgroundProperty, Brushes.White),
                new Setter(Control.ForegroundProperty, Navy),
                new Setter(Control.BorderBrushProperty, Rule),
                new Setter(Control.BorderThicknessProperty, new Thickness(1)),
                new Setter(Control.PaddingProperty, new Thickness(8, 6, 8, 6)),
                new Setter(Control.FontSizeProperty, 12.5),
                new Setter(FrameworkElement.MinHeightProperty, 30d)
            } };
            style.Setters.Add(new Setter(password ? PasswordBox.CaretBrushProperty : TextBoxBase.CaretBrushProperty, Navy));
            // WPF draws the selection brush at partial opacity, so selected text shows a
            // translucent gold band.
            style.Setters.Add(new Setter(password ? PasswordBox.SelectionBrushProperty : TextBoxBase.SelectionBrushProperty, Gold));
            return style;
        }

        // The brand mark, vector so it stays crisp at any size: a gold roof
        // over two eye rings and a beak, with the pupils filled in the
        // given ground colour.
        public static UIElement OwlMark(double size, Brush ground)
        {
            // Drawn in a fixed 100 by 100 space that the Viewbox scales uniformly. At size 40 the
            // scale is 0.4, so the 7-unit strokes render 2.8 pixels wide. Each call builds a new
            // tree, since an element can have only one parent.
            Canvas canvas = new Canvas { Width = 100, Height = 100 };
            canvas.Children.Add(new Path { Data = Geometry.Parse("M10 24 L50 40 L90 24"), Stroke = Gold, StrokeThickness = 7, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round });
            // The two eyes sit at x 31 and 69, symmetric about the centre line at 50. Each gets a
            // gold ring of radius 16 and a pupil of radius 5.5 filled with the ground brush.
            foreach (double cx in new[] { 31d, 69d })
            {
                canvas.Children.Add(new Path { Data = new EllipseGeometry(new System.Windows.Point(cx, 56), 16, 16), Stroke = Gold, StrokeThickness = 7 });
                canvas.Children.Add(new Path { Data = new EllipseGeometry(new System.Windows.Point(cx, 56), 5.5, 5.5), Fill = ground });
            }
            // A filled triangle centred on x 50, below the eyes.
            canvas.Children.Add(new Path { Data = Geometry.Parse("M46 74 L54 74 L50 84 Z"), Fill = Gold });
            return new Viewbox { Child = canvas, Width = size, Height = size, Stretch = Stretch.Uniform };
        }

        // The wordmark in the Display face, with each A drawn as a gold
        // glyph and hair spaces between the letters. The color is the ink
        // of the letters.
        public static TextBlock Wordmark(double fontSize, Brush color)
        {
            TextBlock block = new TextBlock
            {
                FontFamily = Display,
                FontSize = fontSize,
                Foreground = color,
                VerticalAlignment = VerticalAlignment.Center
            };
            // "^" is a token for the gold vector glyph rather than a character to print; every
            // other entry becomes a plain Run.
            foreach (string letter in new[] { "K", "R", "E", "^", "T", "H", "E", "N", "^" })
            {
                if (letter == "^")
                {
                    // The 0.52 x 0.72 cell matches the glyph's 72:100 aspect.
                    Path path = new Path { Data = Geometry.Parse("M0 100 L29 0 L43 0 L72 100 L57 100 L36 24 L15 100 Z"), Fill = Gold };
                    // At fontSize 20 the box is 14.4 tall and 10.4 wide. A fresh Path and Viewbox
                    // are built per glyph because each element can have only one parent.
                    Viewbox box = new Viewbox { Child = path, Height = fontSize * 0.72, Width = fontSize * 0.52, Stretch = Stretch.Uniform };
                    // Baseline alignment rests the bottom of the glyph box on the text baseline,
                    // level with the neighbouring letters.
                    block.Inlines.Add(new InlineUIContainer(box) { BaselineAlignment = BaselineAlignment.Baseline });
                }
                else
                {
                    block.Inlines.Add(new Run(letter));
                }
                // A hair space follows every entry, including the last, so the block ends with
                // one.
                block.Inlines.Add(new Run("\u200A"));
            }
            return block;
        }

        // Badge: a small label on a quiet fill in the given tone. Returns the
        // border and, through label, its text so Paint can recolour it later.
        public static Border Pill(string text, Tone tone, out TextBlock label)
        {
            // Only the TextBlock's text and type settings are set here. Its colours, and the
            // border's fill, come from Paint.
            label = new TextBlock { Text = text, FontSize = 10.5, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            Border border = new Border { Child = label, CornerRadius = new CornerRadius(10), Padding = new Thickness(8, 2, 8, 3), VerticalAlignment = VerticalAlignment.Center };
            Paint(border, label, tone);
            return border;
        }

        public static void Paint(Border pill, TextBlock label, Tone tone)
        {
            // Tone.Gold inverts the scheme to gold text on navy. Any tone not listed falls to the
            // parchment fill with muted text.
            switch (tone)
            {
                case Tone.Ok: pill.Background = OkFill; label.Foreground = OkText; break;
                case Tone.Warn: pill.Background = WarnFill; label.Foreground = WarnText; break;
                case Tone.Error: pill.Background = ErrorFill; label.Foreground = ErrorText; break;
                case Tone.Gold: pill.Background = Navy; label.Foreground = Gold; break;
                default: pill.Background = TableHead; label.Foreground = Muted; break;
            }
        }

        // A quiet identifier chip, e.g. for a file name.
        public static Border Chip(string text)
        {
            // The margin sits only on the right and bottom, so chips placed side by side or
            // wrapped are spaced without a leading gap.
            return new Border
            {
                Child = new TextBlock { Text = text, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = Navy },
                Background = TableHead,
                BorderBrush = Rule,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 1, 6, 2),
                Margin = new Thickness(0, 0, 4, 4)
            };
        }

        // Eyebrow text: Display face, tiny, uppercased. For "STEP 2 OF 3"
        // style section labels.
        public static TextBlock Eyebrow(string text, Brush color)
        {
            // The invariant uppercase does not depend on the current culture's casing rules. A
            // null text throws here.
            return new TextBlock { Text = text.ToUpperInvariant(), FontFamily = Display, FontSize = 9, Foreground = color, VerticalAlignment = VerticalAlignment.Center };
        }
    }

    // The inline note strip for guidance, warnings and results. Hidden
    // until Show() is called with a message; the left stripe and the fill
    // carry the tone.
    internal sealed class Note
    {
        /// <summary>
        /// Root is the element callers place in their layout. The text block stays private, so only
        /// Show changes the message.
        /// </summary>
        public readonly Border Root;
        private readonly TextBlock text;

        public Note(Thickness margin)
        {
            text = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12 };
            // Starts collapsed, so the strip takes no layout space until shown. The border is 3
            // wide on the left only, which forms the coloured stripe.
            Root = new Border
            {
                Child = text,
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 7, 10, 8),
                BorderThickness = new Thickness(3, 0, 0, 0),
                Margin = margin,
                Visibility = Visibility.Collapsed
            };
        }

        /// <summary>
        /// The colours are applied even when the message is empty, but an empty or null message
        /// leaves the strip collapsed. Show("", tone) therefore acts as a hide.
        /// </summary>
        public void Show(string message, Tone tone)
        {
            text.Text = message;
            switch (tone)
            {
                case Tone.Ok:
                    Root.Background = Theme.OkFill; Root.BorderBrush = Theme.OkText; text.Foreground = Theme.OkText;
                    break;
                case Tone.Warn:
                    // Warn uses a gold stripe rather than its text colour, unlike the other tones.
                    Root.Background = Theme.WarnFill; Root.BorderBrush = Theme.Gold; text.Foreground = Theme.WarnText;
                    break;
                case Tone.Error:
                    Root.Background = Theme.ErrorFill; Root.BorderBrush = Theme.ErrorText; text.Foreground = Theme.ErrorText;
                    break;
                // Any other tone, including Tone.Gold, gets the neutral parchment fill with a
                // slate stripe.
                default:
                    Root.Background = Theme.TableHead; Root.BorderBrush = Theme.Slate; text.Foreground = Theme.Muted;
                    break;
            }
            Root.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
        }

        public void Hide()
        {
            // Leaves the text and colours in place; the next Show replaces them.
            Root.Visibility = Visibility.Collapsed;
        }
    }
}
