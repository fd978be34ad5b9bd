/*
 * A CorelDRAW docker, built entirely in code, that takes the user through the job in order: sign
 * in to an account, check the open design, optionally migrate the layout to every size, enter a
 * roster, preview the canvases, then export. Account calls, session loading, roster file reading
 * and layout planning run through RunInBackground, which does the work on a pool thread and comes
 * back to the UI thread to update controls. The document reads and writes (design check,
 * migration, piece listing, export build) run on the UI thread. The steps share state: session and
 * license gate the paid steps, roster feeds the preview, and lastPlan holds the last preview.
 * Export accepts only lastPlan, and ClearPreview nulls it whenever the roster, options or settings
 * change. Each paid step asks the server for approval first, does the document work, and then
 * sends a finish call saying whether the work succeeded.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using Application = Corel.Interop.VGCore.Application;

namespace Ralnolia
{
    /// <summary>
    /// The "Ralnolia" docker: sign in with a NorbeFen account, check the design, migrate the layout,
    /// paste or import a roster, preview the layout, export.
    /// </summary>
    public class DockerUI : UserControl
    {
        /// <summary>
        /// The CorelDRAW application object, or null when the docker was created without one or
        /// with an object of another type; the design check, migration, preview and export either
        /// check for null or pass it on.
        /// </summary>
        private readonly Application corelApp;
        /// <summary>
        /// The signed-in session, or null when signed out. Background lambdas copy it to a local
        /// first, so a sign-out during the call doesn't change the session the call finishes with.
        /// </summary>
        private Session session;
        /// <summary>
        /// The email of the last session that ended. ShowSignedOut puts it back into an empty email
        /// box so the user doesn't retype it.
        /// </summary>
        private string lastEmail = "";
        /// <summary>
        /// The last license the server sent. MigrationAllowed reads its CanExport and Message;
        /// SignOut sets it back to null.
        /// </summary>
        private LicenseInfo license;
        /// <summary>
        /// The current shop settings. SaveSettings replaces the whole object only after a validated
        /// copy has saved, so a half-edited or failed save never shows up here.
        /// </summary>
        private ShopSettings settings = new ShopSettings();
        /// <summary>
        /// The rows bound to the roster grid. LoadRoster refills it, the Clear button empties it,
        /// and the user edits it in place through the grid.
        /// </summary>
        private readonly ObservableCollection<RosterRow> roster = new ObservableCollection<RosterRow>();
        private RosterResult lastRead;
        /// <summary>
        /// The credit cost of one migration, shown on the Migrate button and in its confirmation.
        /// It starts at 3 to match the button's first label and is replaced by the cost GetCredits
        /// returns.
        /// </summary>
        private int migCost = 3;

        /// <summary>
        /// The optional roster columns, keyed by the field they show, so LoadRoster can show only
        /// the ones the read roster has.
        /// </summary>
        private readonly Dictionary<Field, DataGridColumn> extraColumns = new Dictionary<Field, DataGridColumn>();
        /// <summary>
        /// Buttons that SetBusy disables while background work runs: sign in, refresh, sign out,
        /// migrate and preview. The Export button isn't in the list; its enabled state follows
        /// lastPlan instead.
        /// </summary>
        private readonly List<Button> busyButtons = new List<Button>();

        private ProgressBar busyBar;
        private StackPanel signedOutPanel;
        private StackPanel signedInPanel;
        private TextBox emailBox;
        private PasswordBox passwordBox;
        private Button signInButton;
        private Button refreshButton;
        private Button signOutButton;
        private TextBlock planText;
        private TextBlock shirtsText;
        private TextBlock endsText;
        private TextBlock machineText;
        private TextBlock accountText;
        private Border planPill;
        private TextBlock planPillText;
        private Grid shirtsBar;
        private Border shirtsFill;
        private Note licenseMessage;
        private Card settingsCard;
        private Card designCard;
        private Card migrationCard;
        private Card rosterCard;
        private Card optionsCard;
        private Card previewCard;
        private ComboBox migSourceBox;
        private TextBox migGrowthBox;
        private TextBlock migText;
        private StackPanel migRows;
        private Button migCheckButton;
        private Button migRunButton;
        private TextBlock migCredits;
        /// <summary>
        /// The plan from the last Check pieces. RunMigration plans again at click time, so it
        /// always works on the file as it is then.
        /// </summary>
        private MigPlan migPlan;
        private TextBlock designText;
        private StackPanel designRows;
        private TextBlock rosterSummary;
        private Note rosterWarnings;
        private DataGrid rosterGrid;
        private TextBox shopBox;
        private TextBox widthBox;
        private TextBox lengthBox;
        private TextBox setGapBox;
        private TextBox dpiBox;
        private TextBox nameMaxBox;
        private TextBox rootBox;
        private TextBox patternBox;
        private ComboBox formatBox;
        private ComboBox colorBox;
        private ComboBox layoutBox;
        private CheckBox setUprightBox;
        private CheckBox sleevesBox;
        private CheckBox shortsBox;
        private CheckBox uprightBox;
        private TextBox gapBox;
        private TextBox jobBox;
        private TextBlock printerText;
        private Button previewButton;
        private TextBlock previewSummary;
        private StackPanel previewCanvases;
        private WrapPanel previewLegend;
        private Button exportButton;
        private Card exportCard;
        private TextBlock exportText;
        /// <summary>
        /// The layout from the last successful preview. Export runs only on this, and ClearPreview
        /// sets it back to null when any input changes.
        /// </summary>
        private LayoutResult lastPlan;
        private Note statusNote;
        private Border updateBanner;
        private TextBlock footerUpdate;
        private TextBlock updateText;
        private Button updateButton;
        /// <summary>
        /// The newer version found by CheckForUpdates; StartUpdate downloads it.
        /// </summary>
        private UpdateInfo pendingUpdate;
        /// <summary>
        /// True from the confirmed start of an update until the download or install fails or is
        /// declined. While true, neither a new update check nor a second update can start.
        /// </summary>
        private bool updating;

        // Preview colours.
        private static readonly Brush BodyFill = Theme.NavySelected;
        /// <summary>
        /// The same brushes paint the preview pieces and the legend swatches, so the legend always
        /// matches the canvas.
        /// </summary>
        private static readonly Brush ShortsFill = Theme.Slate;
        private static readonly Brush SleeveFill = Theme.Gold;
        private static readonly Brush CanvasGround = Theme.TableHead;

        /// <summary>
        /// The codes stored in the settings, in the same order as FormatNames. The File type
        /// combo's selected index picks the code at that index, so both arrays must keep the same
        /// length and order.
        /// </summary>
        private static readonly string[] Formats = { "JPG", "PNG", "TIF", "PDF" };
        private static readonly string[] FormatNames = { "JPEG", "PNG", "TIFF", "PDF (keeps vectors)" };
        private static readonly string[] ColorModes = { "RGB", "CMYK" };
        /// <summary>
        /// The layout codes stored in the settings, parallel to LayoutNames below in the same way
        /// that Formats is parallel to FormatNames.
        /// </summary>
        private static readonly string[] Layouts = { "GANG", "PAIR", "SPLIT" };
        // What the Export as combo shows for each layout code.
        private static readonly string[] LayoutNames =
        {
            "Full print canvases",
            "Piece by piece: front and back together",
            "Piece by piece: each piece separate"
        };

        // ------------------------------------------------------------------ layout

        public DockerUI() : this(null) { }

        /// <summary>
        /// Any failure while setting up (bootstrapping, loading settings or building the controls)
        /// replaces the whole panel with a red message, so the docker still opens and shows why it
        /// can't work.
        /// </summary>
        public DockerUI(object app)
        {
            try
            {
                Bootstrap.Init();
                // The as-cast gives null for a missing app or one of another type; the
                // parameterless constructor passes null on purpose.
                corelApp = app as Application;
                settings = ShopSettings.Load();

                FontFamily = Theme.Body;
                FontSize = 12.5;
                Foreground = Theme.Navy;
                Background = Theme.Ivory;
                Content = Build();
                // Sign-in and the update check wait until the control is loaded, because both use
                // Dispatcher callbacks that change controls which must exist first.
                Loaded += OnFirstLoad;
            }
            catch (Exception e)
            {
                // Shows the exception message inside the panel, since the normal status note may
                // not have been built yet.
                Content = new TextBlock
                {
                    Text = "Ralnolia could not start: " + e.Message +
                           "\n\nEmail support@rosterprint.example with this message.",
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(12),
                    Foreground = Brushes.DarkRed
                };
            }
        }

        /// <summary>
        /// The card order here is the order the user works in. Each Build method creates and stores
        /// its own controls in fields, and later handlers reach them through those fields.
        /// </summary>
        private UIElement Build()
        {
            StackPanel root = new StackPanel { Margin = new Thickness(12, 12, 12, 4) };
            root.Children.Add(BuildUpdateBanner());
            root.Children.Add(BuildSettings());
            root.Children.Add(BuildDesign());
            root.Children.Add(BuildMigration());
            root.Children.Add(BuildRoster());
            root.Children.Add(BuildOptions());
            root.Children.Add(BuildPreview());
            root.Children.Add(BuildExport());
            root.Children.Add(BuildFooter());

            StackPanel column = new StackPanel();
            column.Children.Add(BuildHeader());
            column.Children.Add(root);

            // Horizontal scrolling is off, so cards and wrapping text narrow to the docker's width
            // instead of running off the side.
            ScrollViewer scroll = new ScrollViewer
            {
                Content = column,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Background = Theme.Ivory
            };

            // Messages pin at the bottom; click to close.
            statusNote = new Note(new Thickness(8, 6, 8, 8));
            statusNote.Root.Cursor = Cursors.Hand;
            statusNote.Root.ToolTip = "Click to close";
            statusNote.Root.MouseLeftButtonUp += (s, e) => HideStatus();

            // The status note is docked at the bottom first, and LastChildFill lets the scroll
            // viewer take the rest of the space. Messages therefore stay visible however far the
            // cards are scrolled.
            DockPanel outer = new DockPanel { Background = Theme.Ivory, LastChildFill = true };
            DockPanel.SetDock(statusNote.Root, Dock.Bottom);
            outer.Children.Add(statusNote.Root);
            outer.Children.Add(scroll);
            return outer;
        }

        // ------------------------------------------------------------------ header / account

        private UIElement BuildHeader()
        {
            // Stacks the logo lockup, the busy bar and the plan card on a navy band above the
            // scrolling cards.
            StackPanel header = new StackPanel();

            // Lockup on navy: the owlet, the wordmark, the tag line below it.
            StackPanel lockup = new StackPanel { Orientation = Orientation.Horizontal };
            UIElement owlet = Theme.OwlMark(34, Theme.Navy);
            lockup.Children.Add(owlet);
            StackPanel words = new StackPanel { Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            words.Children.Add(Theme.Wordmark(16, Theme.Ivory));
            TextBlock tag = Theme.Eyebrow("Roster to print · CorelDRAW", Theme.Slate);
            tag.FontSize = 8;
            tag.Margin = new Thickness(1, 4, 0, 0);
            words.Children.Add(tag);
            lockup.Children.Add(words);
            header.Children.Add(lockup);

            // Hidden rather than collapsed, so the bar keeps its 2-pixel slot and the header
            // doesn't jump each time work starts or stops.
            busyBar = new ProgressBar
            {
                IsIndeterminate = true,
                Height = 2,
                Foreground = Theme.Gold,
                Background = Theme.NavyLine,
                BorderThickness = new Thickness(0),
                Margin = new Thickness(0, 12, 0, 0),
                Visibility = Visibility.Hidden
            };
            header.Children.Add(busyBar);

            // The plan summary card.
            Border plan = new Border
            {
                Background = Theme.Midnight,
                BorderBrush = Theme.NavyLine,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12),
                Margin = new Thickness(0, 10, 0, 0),
                Child = BuildPlan()
            };
            header.Children.Add(plan);

            Border bar = new Border
            {
                Background = Theme.Navy,
                Padding = new Thickness(14, 14, 14, 14),
                Child = header
            };
            return bar;
        }

        /// <summary>The plan summary block, signed out and signed in, as one Navy card.</summary>
        private UIElement BuildPlan()
        {
            // Two panels fill the same space; ShowSignedOut and ShowLicense switch their
            // Visibility so only one shows at a time.
            signedOutPanel = new StackPanel();
            signedOutPanel.Children.Add(Theme.Eyebrow("Sign in", Theme.Gold));
            signedOutPanel.Children.Add(new TextBlock
            {
                Text = "Use your NorbeFen account. The first sign-in on this computer starts your free trial: 100 shirts or 2 days, whichever comes first.",
                Foreground = Theme.OnNavy,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 10)
            });
            emailBox = new TextBox { Style = Theme.InputBox };
            signedOutPanel.Children.Add(FieldOnNavy("Email", emailBox));
            passwordBox = new PasswordBox { Style = Theme.InputPassword };
            // Enter in the password box signs in, the same as clicking the button.
            passwordBox.KeyDown += (s, e) => { if (e.Key == Key.Return) SignIn(); };
            signedOutPanel.Children.Add(FieldOnNavy("Password", passwordBox));
            signInButton = MakeButton("Sign in", Theme.GoldButton);
            signInButton.HorizontalAlignment = HorizontalAlignment.Stretch;
            signInButton.Margin = new Thickness(0, 4, 0, 0);
            signInButton.Click += (s, e) => SignIn();
            signedOutPanel.Children.Add(signInButton);
            signedOutPanel.Children.Add(LinkLine("No account yet? ", "Create one", "https://app.rosterprint.example/app?signup=1", Theme.OnNavySoft, Theme.Gold));

            // Stays collapsed until ShowLicense draws a license.
            signedInPanel = new StackPanel { Visibility = Visibility.Collapsed };
            Grid header = new Grid();
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.Children.Add(Theme.Eyebrow("Your plan", Theme.Slate));
            // Starts empty; ShowLicense sets its text and tone from the license.
            planPill = Theme.Pill("", Tone.Neutral, out planPillText);
            Grid.SetColumn(planPill, 1);
            header.Children.Add(planPill);
            signedInPanel.Children.Add(header);
            planText = new TextBlock
            {
                FontFamily = Theme.Display,
                FontSize = 15,
                Foreground = Theme.Gold,
                Margin = new Thickness(0, 6, 0, 8),
                TextWrapping = TextWrapping.Wrap
            };
            signedInPanel.Children.Add(planText);
            shirtsText = new TextBlock { FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Theme.Ivory, Margin = new Thickness(0, 0, 0, 5) };
            signedInPanel.Children.Add(shirtsText);
            // Proportion bar: the filled part is the share of shirts left.
            shirtsBar = new Grid { Height = 6, Margin = new Thickness(0, 0, 0, 8) };
            shirtsBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Two star columns make the fill a proportion of the track: ShowLicense sets their
            // weights to ratio and 1 − ratio. The starting weights of 1 and 0 show a full bar.
            shirtsBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0, GridUnitType.Star) });
            Border track = new Border { Background = Theme.NavyLine, CornerRadius = new CornerRadius(3) };
            Grid.SetColumnSpan(track, 2);
            shirtsBar.Children.Add(track);
            shirtsFill = new Border { Background = Theme.Gold, CornerRadius = new CornerRadius(3) };
            shirtsBar.Children.Add(shirtsFill);
            signedInPanel.Children.Add(shirtsBar);
            endsText = new TextBlock { FontSize = 12, Foreground = Theme.OnNavy, Margin = new Thickness(0, 0, 0, 2), TextWrapping = TextWrapping.Wrap };
            machineText = new TextBlock { FontSize = 11.5, Foreground = Theme.Slate, Margin = new Thickness(0, 0, 0, 1), TextWrapping = TextWrapping.Wrap };
            accountText = new TextBlock { FontSize = 11.5, Foreground = Theme.Slate, Margin = new Thickness(0, 0, 0, 2), TextWrapping = TextWrapping.Wrap };
            signedInPanel.Children.Add(endsText);
            signedInPanel.Children.Add(machineText);
            signedInPanel.Children.Add(accountText);

            licenseMessage = new Note(new Thickness(0, 6, 0, 2));
            signedInPanel.Children.Add(licenseMessage.Root);

            refreshButton = MakeButton("Refresh", Theme.GhostButton);
            refreshButton.Click += (s, e) => RefreshLicense();
            signOutButton = MakeButton("Sign out", Theme.GhostButton);
            signOutButton.Click += (s, e) => SignOut();
            signedInPanel.Children.Add(ButtonRow(refreshButton, signOutButton));
            signedInPanel.Children.Add(LinkLine("Plans and billing: ", "Manage subscription", "https://app.rosterprint.example/ralnolia/manage", Theme.OnNavySoft, Theme.Gold));

            // All three account buttons are disabled during any background work, so a second
            // sign-in or refresh can't start while one is running.
            busyButtons.AddRange(new[] { signInButton, refreshButton, signOutButton });

            return new StackPanel { Children = { signedOutPanel, signedInPanel } };
        }

        /// <summary>A field label above a Navy-backed control (signed-out plan card).</summary>
        private static UIElement FieldOnNavy(string label, Control input)
        {
            return new StackPanel
            {
                Margin = new Thickness(0, 0, 0, 8),
                Children =
                {
                    new TextBlock { Text = label, FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = Theme.OnNavy, Margin = new Thickness(0, 0, 0, 3) },
                    input
                }
            };
        }

        // ------------------------------------------------------------------ settings

        private UIElement BuildSettings()
        {
            // A collapsible card; it starts closed and opens from the Change link on the Options
            // card.
            settingsCard = new Card("⚙", "Shop settings", collapsible: true);
            StackPanel body = settingsCard.Body;

            shopBox = Input();
            body.Children.Add(LabeledField("Shop name (printed on the job sheet)", shopBox));
            widthBox = Input();
            lengthBox = Input();
            body.Children.Add(Row(LabeledField("Printable width (in)", widthBox), LabeledField("Max length (in)", lengthBox)));
            setGapBox = Input();
            dpiBox = Input();
            body.Children.Add(Row(LabeledField("Gap between pieces (in)", setGapBox), LabeledField("Resolution (dpi)", dpiBox)));
            formatBox = Combo(FormatNames);
            colorBox = Combo(ColorModes);
            body.Children.Add(Row(LabeledField("File type", formatBox), LabeledField("Color mode", colorBox)));
            layoutBox = Combo(LayoutNames);
            body.Children.Add(LabeledField("Export as", layoutBox));
            nameMaxBox = Input();
            body.Children.Add(LabeledField("Widest a name may print (in, 0 = no limit)", nameMaxBox));
            setUprightBox = MakeCheck("Keep every piece upright by default (never turn)");
            setUprightBox.Margin = new Thickness(0, 2, 0, 10);
            body.Children.Add(setUprightBox);

            // Folder: type it or browse for it.
            DockPanel folderRow = new DockPanel();
            Button browse = MakeButton("Browse…", Theme.SecondaryButton);
            browse.Margin = new Thickness(6, 0, 0, 0);
            browse.Click += (s, e) => BrowseFolder();
            DockPanel.SetDock(browse, Dock.Right);
            folderRow.Children.Add(browse);
            rootBox = Input();
            folderRow.Children.Add(rootBox);
            body.Children.Add(LabeledField("Export folder ({YYYY} {MM} {DD} become the date)", folderRow));
            patternBox = Input();
            body.Children.Add(LabeledField("Job folder name ({DATE} and {JOB} are filled in)", patternBox));

            Button save = MakeButton("Save settings", Theme.PrimaryButton);
            save.Margin = new Thickness(0, 4, 0, 0);
            save.Click += (s, e) => SaveSettings();
            body.Children.Add(save);
            body.Children.Add(Small("Shared with the Ralnolia macro (Ralnolia_Settings): change them in either, both use them.", Theme.Muted, new Thickness(0, 8, 0, 0)));

            // Fills the boxes from the loaded settings before the card closes. The card's hint
            // line then shows a summary even while the card is shut.
            FillSettings();
            settingsCard.IsOpen = false;
            return settingsCard.Root;
        }

        /// <summary>
        /// Copies the settings into the controls and refreshes the card hint. It runs on first
        /// build and again after a successful save.
        /// </summary>
        private void FillSettings()
        {
            shopBox.Text = settings.Shop;
            widthBox.Text = Fmt(settings.Width);
            lengthBox.Text = Fmt(settings.Length);
            setGapBox.Text = Fmt(settings.Gap);
            dpiBox.Text = settings.Dpi.ToString(CultureInfo.InvariantCulture);
            // IndexOf returns −1 for a stored code the list doesn't know, and Math.Max turns that
            // into 0, so an unknown value shows the first choice instead of nothing.
            formatBox.SelectedIndex = Math.Max(0, Array.IndexOf(Formats, settings.Format));
            colorBox.SelectedIndex = Math.Max(0, Array.IndexOf(ColorModes, settings.Color));
            layoutBox.SelectedIndex = Math.Max(0, Array.IndexOf(Layouts, settings.Layout));
            nameMaxBox.Text = Fmt(settings.NameMax);
            setUprightBox.IsChecked = settings.Upright;
            rootBox.Text = settings.ExportRoot;
            patternBox.Text = settings.FolderPattern;
            // For example "22 × 48 in · 300 dpi · PNG · CMYK · Shop"; the shop part is left off
            // when no shop name is set.
            settingsCard.SetHint(PrinterSummary() + (string.IsNullOrEmpty(settings.Shop) ? "" : " · " + settings.Shop));
        }

        /// <summary>
        /// One-line summary used for the settings hint and the Options card. Width and length go
        /// through Fmt, so 22.5 prints as "22.5" and 48 as "48".
        /// </summary>
        private string PrinterSummary()
        {
            return Fmt(settings.Width) + " × " + Fmt(settings.Length) + " in · " +
                   settings.Dpi.ToString() + " dpi · " + settings.Format + " · " + settings.Color;
        }

        /// <summary>
        /// Checks every field first and stops at the first bad one, which shows its message. Only
        /// when all pass is a copy filled and saved, so the live settings stay untouched on any
        /// failure.
        /// </summary>
        private void SaveSettings()
        {
            HideStatus();
            // Copying first means a failed check or a failed Save leaves settings as it was.
            ShopSettings s = settings.Copy();
            double width, length, gap, nameMax;
            if (!Number(widthBox, 1, 200, "Printable width", out width)) return;
            if (!Number(lengthBox, 1, 2000, "Max print length", out length)) return;
            if (!Number(setGapBox, 0, 5, "Gap", out gap)) return;
            int dpi;
            // The resolution must be a whole number, so "300.5" or "300,5" is refused here, unlike
            // the decimal fields that Number reads.
            if (!int.TryParse(dpiBox.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out dpi) || dpi < 72 || dpi > 2400)
            {
                ShowStatus("Resolution must be a whole number from 72 to 2400 dpi.");
                return;
            }
            if (!Number(nameMaxBox, 0, 200, "Widest name", out nameMax)) return;
            // Only a blank export folder is refused; whether the path exists is left until export
            // creates the job folder.
            if (rootBox.Text.Trim().Length == 0)
            {
                ShowStatus("Choose an export folder.");
                return;
            }
            s.Shop = shopBox.Text.Trim();
            s.Width = width;
            s.Length = length;
            s.Gap = gap;
            s.Dpi = dpi;
            s.NameMax = nameMax;
            s.Format = Formats[Math.Max(0, formatBox.SelectedIndex)];
            s.Color = ColorModes[Math.Max(0, colorBox.SelectedIndex)];
            s.Layout = Layouts[Math.Max(0, layoutBox.SelectedIndex)];
            s.Upright = setUprightBox.IsChecked.GetValueOrDefault();
            s.ExportRoot = rootBox.Text.Trim();
            // A blank job folder name falls back to "{DATE} - {JOB}".
            s.FolderPattern = patternBox.Text.Trim().Length > 0 ? patternBox.Text.Trim() : "{DATE} - {JOB}";
            // A write failure shows the reason and returns before settings is replaced, so the
            // panel keeps the old values.
            try { s.Save(); }
            catch (Exception e)
            {
                ShowStatus("Ralnolia could not save the settings: " + e.Message);
                return;
            }
            // The new settings take effect only from here on.
            settings = s;
            FillSettings();
            printerText.Text = PrinterSummary();
            // The Options gap and upright box are reset to the new defaults, which replaces any
            // values typed there for the current job.
            gapBox.Text = Fmt(settings.Gap);
            uprightBox.IsChecked = settings.Upright;
            settingsCard.IsOpen = false;
            settingsCard.SetPill("Saved", Tone.Ok);
            ClearPreview();
            previewSummary.Text = "Settings saved. Click Preview layout to see the canvases with them.";
        }

        /// <summary>
        /// Reads a decimal from the box and checks that it lies in [min, max], both ends included.
        /// Commas become points first, so "0,35" reads as 0.35. On failure it shows "what must be a
        /// number from min to max" and puts focus on the box.
        /// </summary>
        private bool Number(TextBox box, double min, double max, string what, out double value)
        {
            // Parsing with the invariant culture gives the same result whatever the Windows region
            // is set to.
            if (double.TryParse(box.Text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value) &&
                value >= min && value <= max)
                return true;
            ShowStatus(what + " must be a number from " + Fmt(min) + " to " + Fmt(max) + ".");
            box.Focus();
            return false;
        }

        /// <summary>
        /// Lets the user pick the export folder. Before opening, the date tokens in the current
        /// text are replaced with today's date so an existing folder can be preselected. A folder
        /// picked in the dialog replaces the whole text, including any tokens.
        /// </summary>
        private void BrowseFolder()
        {
            using (System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                dialog.Description = "Choose the export folder for Ralnolia jobs";
                dialog.ShowNewFolderButton = true;
                // For example "D:\Jobs\{YYYY}\{MM}" in March becomes "D:\Jobs\<year>\03", and only
                // if that folder exists is it preselected.
                string current = rootBox.Text.Replace("{YYYY}", DateTime.Now.ToString("yyyy"))
                    .Replace("{MM}", DateTime.Now.ToString("MM")).Replace("{DD}", DateTime.Now.ToString("dd"));
                if (Directory.Exists(current))
                    dialog.SelectedPath = current;
                // Cancel leaves the box as it was.
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    rootBox.Text = dialog.SelectedPath;
            }
        }

        // ------------------------------------------------------------------ design check

        private UIElement BuildDesign()
        {
            // A fixed, non-collapsible card; its pill says "Not checked" until CheckDesign runs.
            designCard = new Card("1", "Design check", collapsible: false);
            designCard.SetPill("Not checked", Tone.Neutral);
            StackPanel body = designCard.Body;
            designText = Small("Open your master file (one page per size), then click Check design.", Theme.Muted,
                new Thickness(0, 0, 0, 8));
            body.Children.Add(designText);
            designRows = new StackPanel { Margin = new Thickness(0, 0, 0, 6), Visibility = Visibility.Collapsed };
            body.Children.Add(designRows);
            Button check = MakeButton("Check design", Theme.PrimaryButton);
            check.Click += (s, e) => CheckDesign();
            body.Children.Add(check);
            return designCard.Root;
        }

        /// <summary>
        /// Reads the open document's page classification and shows it as rows of page chips. Any
        /// exception from the read shows as a status message and leaves the previous rows in place.
        /// </summary>
        private void CheckDesign()
        {
            HideStatus();
            try
            {
                // A null result means no document to read. Below, corelApp tells apart a missing
                // CorelDRAW connection from simply no open file.
                DesignInfo info = CorelDesign.Read(corelApp);
                designRows.Children.Clear();
                if (info == null)
                {
                    designText.Text = corelApp == null
                        ? "Ralnolia could not connect to CorelDRAW. Close and reopen the panel."
                        : "No file is open. Open your master file (one page per size), then click Check design.";
                    designText.Foreground = Theme.Muted;
                    designText.FontWeight = FontWeights.Normal;
                    designRows.Visibility = Visibility.Collapsed;
                    designCard.SetPill("No file", Tone.Warn);
                    return;
                }
                designText.Text = info.DocumentName + " · " + info.PageCount + " page(s)";
                designText.Foreground = Theme.Navy;
                designText.FontWeight = FontWeights.SemiBold;
                AddDesignRow("Sizes", info.SizePages, required: true);
                AddDesignRow("Sleeves", info.SleevePages, required: false);
                AddDesignRow("Shorts", info.ShortsPages, required: false);
                // Pattern rows appear only when the file has patterns, and the hint below explains
                // how REMARKS choose a pattern.
                if (info.Patterns.Count > 0)
                {
                    List<string> patternLabels = new List<string>();
                    foreach (PatternPages p in info.Patterns.Values) patternLabels.Add(p.Label);
                    AddDesignRow("Patterns", patternLabels, required: false);
                    designRows.Children.Add(Small("A player whose REMARKS name a pattern (\"Jersey/Sando\") gets that pattern's pages.",
                        Theme.Muted, new Thickness(0, 0, 0, 4)));
                }
                if (info.OtherPages.Count > 0)
                    AddDesignRow("Ignored", info.OtherPages, required: false);
                // Without body pages nothing can be laid out, so the naming rule shows in red and
                // the pill turns to Error.
                if (!info.HasBodyPages)
                    designRows.Children.Add(Small("Name each page after its size: S, M, L, XL, 2XL or SMALL, MEDIUM, LARGE.",
                        Theme.ErrorText, new Thickness(0, 2, 0, 4)));
                designRows.Visibility = Visibility.Visible;
                designCard.SetPill(info.HasBodyPages ? "Ready" : "No size pages", info.HasBodyPages ? Tone.Ok : Tone.Error);
                // Sleeves and shorts checkboxes follow what the file has.
                if (info.SleevePages.Count == 0)
                    sleevesBox.IsChecked = false;
                // A file without sleeve pages or without shorts pages unchecks and disables that
                // option, so the preview never asks for pieces the file doesn't have. When the
                // pages exist the box is enabled again but keeps the user's choice.
                sleevesBox.IsEnabled = info.SleevePages.Count > 0;
                shortsBox.IsEnabled = info.ShortsPages.Count > 0;
                if (info.ShortsPages.Count == 0)
                    shortsBox.IsChecked = false;
            }
            catch (Exception e)
            {
                ShowStatus("Ralnolia could not read the open file: " + e.Message);
            }
        }

        /// <summary>
        /// Adds one label-and-chips row. An empty list shows "none found" in red when the group is
        /// required and a grey "none" when it is optional.
        /// </summary>
        private void AddDesignRow(string label, List<string> pages, bool required)
        {
            Grid row = new Grid { Margin = new Thickness(0, 0, 0, 4) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(62) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 11.5,
                Foreground = Theme.Muted,
                Margin = new Thickness(0, 2, 0, 0)
            });
            WrapPanel chips = new WrapPanel();
            // The empty-list text is added before the loop, which then adds nothing, so an empty
            // row shows only that text.
            if (pages.Count == 0)
            {
                chips.Children.Add(new TextBlock
                {
                    Text = required ? "none found" : "none",
                    FontSize = 11.5,
                    Foreground = required ? Theme.ErrorText : Theme.Slate,
                    Margin = new Thickness(0, 2, 0, 4)
                });
            }
            foreach (string page in pages)
            {
                chips.Children.Add(Theme.Chip(page));
            }
            Grid.SetColumn(chips, 1);
            row.Children.Add(chips);
            designRows.Children.Add(row);
        }

        // ------------------------------------------------------------------ layout migration

        private UIElement BuildMigration()
        {
            // Starts collapsed, with a hint line describing what the migration does.
            migrationCard = new Card("⇄", "Layout Migration", collapsible: true);
            migrationCard.SetHint("Put the design from the FINAL page on every size's patterns.");
            StackPanel body = migrationCard.Body;
            body.Children.Add(Small(
                "Ralnolia finds each pattern piece on the size pages by its shape. " +
                "The piece colour and PowerClipped artwork are copied; the artwork grows or shrinks with the piece's width. " +
                "Logos, names and numbers keep their distance from the neck dip (sleeves and shorts: from the bottom) and the " +
                "centre line. Labels already on a size (like the hem label) and size text are left alone.",
                Theme.Muted, new Thickness(0, 0, 0, 10)));
            // Starts with only "FINAL"; FillMigrationSources replaces the list with the open
            // file's candidates at each check.
            migSourceBox = Combo(new[] { "FINAL" });
            migSourceBox.SelectedIndex = 0;
            migGrowthBox = Input();
            // The growth value comes from the settings, and PlanMigration writes it back when the
            // user changes it.
            migGrowthBox.Text = Fmt(settings.LogoGrowth);
            body.Children.Add(Row(LabeledField("Design page", migSourceBox), LabeledField("Logos grow from 2XL up (% per size)", migGrowthBox)));
            migCheckButton = MakeButton("Check pieces", Theme.SecondaryButton);
            migCheckButton.Click += (s, e) => CheckMigration();
            // The label is a placeholder until ShowCredits writes the real cost and balance after
            // sign-in.
            migRunButton = MakeButton("Migrate layout · 3 credits", Theme.GoldButton);
            migRunButton.Click += (s, e) => RunMigration();
            // Only the Run button is blocked during background work; Check pieces runs on the UI
            // thread and isn't affected.
            busyButtons.Add(migRunButton);
            body.Children.Add(ButtonRow(migCheckButton, migRunButton));
            migCredits = new TextBlock { FontSize = 11.5, Foreground = Theme.Muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
            migCredits.Inlines.Add(new Run("Check pieces is free. Migrating costs NorbeFen credits from your account. "));
            Hyperlink buy = new Hyperlink(new Run("Buy credits")) { Foreground = Theme.Bronze, FontWeight = FontWeights.SemiBold };
            buy.Click += (s, e) => OpenInBrowser("https://app.rosterprint.example/app");
            migCredits.Inlines.Add(buy);
            body.Children.Add(migCredits);
            migText = Small("", Theme.Muted, new Thickness(0, 8, 0, 4));
            migText.Visibility = Visibility.Collapsed;
            body.Children.Add(migText);
            migRows = new StackPanel();
            body.Children.Add(migRows);
            body.Children.Add(Small("Re-running replaces the earlier migration on those sizes. One Ctrl+Z undoes it all.",
                Theme.Muted, new Thickness(0, 6, 0, 0)));
            migrationCard.IsOpen = false;
            return migrationCard.Root;
        }

        /// <summary>Sign in and plan checks shared by Check pieces and Migrate layout.</summary>
        private bool MigrationAllowed()
        {
            // Migration needs both a session and a license. A session restored at startup stays
            // here until RefreshLicense returns.
            if (session == null || license == null)
            {
                ShowStatus("Sign in first (at the top of the panel). Layout Migration is part of your Ralnolia plan.");
                return false;
            }
            // Falls back to a general message when the server gave no reason.
            if (!license.CanExport)
            {
                ShowStatus(string.IsNullOrEmpty(license.Message) ? "Your plan can't be used right now. Check Your plan at the top." : license.Message);
                return false;
            }
            return true;
        }

        /// <summary>Refreshes the design page list from the open file, keeping the current choice if it is still there.</summary>
        private void FillMigrationSources()
        {
            // Any failure leaves the combo as it was, so a read error never empties the design
            // page choice.
            try
            {
                List<string> candidates = LayoutMigration.SourceCandidates(corelApp);
                // Captures the current choice before the list is cleared, because clearing also
                // clears SelectedItem.
                string keep = migSourceBox.SelectedItem as string;
                migSourceBox.Items.Clear();
                foreach (string page in candidates) migSourceBox.Items.Add(page);
                // An empty candidate list still offers "FINAL", so the combo is never empty.
                if (migSourceBox.Items.Count == 0) migSourceBox.Items.Add("FINAL");
                // Keeps the earlier choice when it is still in the list; otherwise the first entry
                // is chosen.
                int at = keep == null ? -1 : migSourceBox.Items.IndexOf(keep);
                migSourceBox.SelectedIndex = at >= 0 ? at : 0;
            }
            catch (Exception) { }
        }

        /// <summary>Reads the file and shows the pairs; null if it stopped (ShowStatus carries the reason).</summary>
        private MigPlan PlanMigration()
        {
            // Validates growth, stores it, refreshes the page list, builds the plan and shows it.
            // Returns null when it stops, with ShowStatus carrying the reason.
            HideStatus();
            double growth;
            // Growth is a percentage per size from 0 to 50.
            if (!Number(migGrowthBox, 0, 50, "Logo growth", out growth)) return null;
            // Saves only a real change (more than 0.0001) to avoid a disk write on every check. A
            // failed save is ignored, and the new value still applies to this plan.
            if (Math.Abs(growth - settings.LogoGrowth) > 0.0001)
            {
                settings.LogoGrowth = growth;
                try { settings.Save(); } catch (Exception) { }
            }
            // The file may have changed since the last check, so the page list is read again
            // before planning.
            FillMigrationSources();
            string source = migSourceBox.SelectedItem as string ?? "FINAL";
            MigPlan plan;
            // Plan errors, such as the design page not being found, show their message and end
            // planning.
            try { plan = LayoutMigration.Plan(corelApp, source, growth); }
            catch (Exception e)
            {
                ShowStatus(e.Message);
                return null;
            }
            ShowMigration(plan);
            return plan;
        }

        /// <summary>
        /// With problems, it shows only the problems and an error pill. Otherwise it shows one row
        /// per size, and the pill counts ready sizes: for 3 of 5 ready it reads "3 / 5 sizes" in
        /// Warn.
        /// </summary>
        private void ShowMigration(MigPlan plan)
        {
            migRows.Children.Clear();
            migText.Visibility = Visibility.Visible;
            // Problems on the source page stop the listing entirely; the per-size rows would mean
            // nothing without a valid source.
            if (plan.Problems.Count > 0)
            {
                migText.Text = string.Join(" ", plan.Problems);
                migText.Foreground = Theme.ErrorText;
                migrationCard.SetPill("Check FINAL", Tone.Error);
                return;
            }
            migText.Text = LayoutMigration.Describe(plan);
            migText.Foreground = Theme.Navy;
            int ready = 0;
            foreach (MigSize size in plan.Sizes)
            {
                // A size is ready only when every piece matched and none is missing. Row text is
                // red with no match at all, amber when some pieces matched but others are missing,
                // and navy when the size is ready.
                bool ok = size.Missing.Count == 0 && size.Match.Count > 0;
                if (ok) ready++;
                DockPanel row = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
                Border chip = Theme.Chip(size.Label);
                chip.Margin = new Thickness(0, 0, 8, 0);
                chip.VerticalAlignment = VerticalAlignment.Top;
                DockPanel.SetDock(chip, Dock.Left);
                row.Children.Add(chip);
                row.Children.Add(new TextBlock
                {
                    Text = string.Join(" + ", size.Pages) + ": " + LayoutMigration.DescribeSize(size),
                    FontSize = 11.5,
                    Foreground = ok ? Theme.Navy : (size.Match.Count == 0 ? Theme.ErrorText : Theme.WarnText),
                    TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Center
                });
                migRows.Children.Add(row);
            }
            // Ok tone needs every size ready and at least one size, so a plan with no sizes never
            // shows green.
            migrationCard.SetPill(ready + " / " + plan.Sizes.Count + " sizes", ready == plan.Sizes.Count && ready > 0 ? Tone.Ok : Tone.Warn);
        }

        /// <summary>
        /// A free check: it builds and shows the plan without charging or changing the file. Its
        /// result is kept in migPlan.
        /// </summary>
        private void CheckMigration()
        {
            if (!MigrationAllowed()) return;
            migPlan = PlanMigration();
        }

        /// <summary>
        /// Writes the cost and balance into the Migrate button, for example "Migrate layout · 3
        /// credits (you have 12)".
        /// </summary>
        private void ShowCredits(int balance)
        {
            migRunButton.Content = "Migrate layout · " + migCost + " credits (you have " + balance + ")";
        }

        /// <summary>
        /// Asks the server for the balance and cost without hiding the current message. The result
        /// is read as balance at index 0 and cost at index 1. Failures are dropped quietly, so the
        /// button keeps its last text.
        /// </summary>
        private void RefreshCredits()
        {
            // The session is copied into a local so the lambda keeps the session that was current
            // when the call started.
            Session s = session;
            if (s == null) return;
            RunInBackground(() => RalnoliaApi.GetCredits(s), c =>
            {
                // The cost is updated before ShowCredits, so the label shows the server's cost.
                migCost = c[1];
                ShowCredits(c[0]);
            }, err => { }, hideStatus: false);
        }

        /// <summary>
        /// Plans again, asks the user, charges credits through ChargeMigration, runs the migration
        /// on the UI thread, then reports success or failure through FinishMigration. The user is
        /// told credits come back when it fails.
        /// </summary>
        private void RunMigration()
        {
            if (!MigrationAllowed()) return;
            // Replanning right before charging means the user pays for the file as it is now, not
            // for an older check.
            MigPlan plan = PlanMigration();
            if (plan == null || plan.Problems.Count > 0) return;
            // Sizes with at least one matching piece are the ones that will change; this count
            // goes to the confirmation and to the charge request.
            int sizes = plan.Sizes.Count(x => x.Match.Count > 0);
            if (sizes == 0)
            {
                ShowStatus("None of the size pages has pieces that match FINAL's pieces. Check that the patterns are pasted on the size pages.");
                return;
            }
            // Partial sizes (some pieces matched, some missing) still count as sizes to migrate;
            // the dialog warns that their missing pieces are skipped.
            int partial = plan.Sizes.Count(x => x.Match.Count > 0 && x.Missing.Count > 0);
            if (MessageBox.Show(
                    "Put the design from " + plan.SourcePage + " on " + sizes + " size(s)?\n\n" +
                    "This uses " + migCost + " NorbeFen credits from your account. If the migration fails, they come back automatically." +
                    (partial > 0 ? "\n\n" + partial + " size(s) are missing a piece; those pieces are skipped." : "") +
                    "\n\nAn earlier migration on these sizes is replaced. Ctrl+Z undoes the whole migration.",
                    "Ralnolia Layout Migration", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            Session s = session;
            // A fresh identifier is made for each Migrate click and sent with the charge request.
            string requestId = Guid.NewGuid().ToString("N");
            // This handler runs only after the server has approved the charge, so the document is
            // never changed for an unapproved charge.
            RunInBackground(() => RalnoliaApi.ChargeMigration(s, requestId, sizes), approval =>
            {
                ShowCredits(approval.Credits);
                // done stays false when Run throws or changes no size; FinishMigration then
                // reports failure.
                bool done = false;
                try
                {
                    // Run changes the document on the UI thread. ShowMigration redraws the rows
                    // before the success text and pill replace the planned ones.
                    int copies = LayoutMigration.Run(corelApp, plan);
                    done = copies > 0;
                    ShowMigration(plan);
                    migrationCard.SetPill(copies + " sizes done", Tone.Ok);
                    migText.Text = "Done: the design is on " + copies + " size(s). " + migCost +
                        " credits used. Check each size page, then preview the layout. Ctrl+Z undoes it.";
                    migText.Foreground = Theme.OkText;
                    ClearPreview();
                }
                catch (Exception e)
                {
                    ShowStatus("The migration stopped: " + e.Message + " Use Ctrl+Z to undo what was done. Your credits are being returned.");
                }
                // The finish call is always sent, success or failure, and its result is the new
                // balance for the button. Its errors are ignored so they don't cover the message
                // already shown.
                RunInBackground(() => RalnoliaApi.FinishMigration(s, approval.Id, done), ShowCredits, err => { }, hideStatus: false);
            }, err =>
            {
                // Not enough credits is only a message; other account errors may sign the user
                // out.
                if (err.Code == "no_credits") ShowStatus(err.Message);
                else HandleAccountError(err, s);
            });
        }

        // ------------------------------------------------------------------ roster

        private UIElement BuildRoster()
        {
            // The pill starts at "Empty"; CheckRoster replaces it with the player count and a
            // warning tone.
            rosterCard = new Card("2", "Roster", collapsible: false);
            rosterCard.SetPill("Empty", Tone.Neutral);
            StackPanel body = rosterCard.Body;

            body.Children.Add(Small("Copy the list in Excel, a job order or a quotation and click Paste, or import the Excel or CSV file. You can fix any cell below.",
                Theme.Muted, new Thickness(0, 0, 0, 8)));

            Button paste = MakeButton("Paste", Theme.PrimaryButton);
            paste.Click += (s, e) => PasteRoster();
            Button import = MakeButton("Import file…", Theme.SecondaryButton);
            import.Click += (s, e) => ImportRoster();
            Button clear = MakeButton("Clear", Theme.SecondaryButton);
            // Empties the rows, the saved read result, the summary and warnings, and also the
            // preview, since the old preview no longer matches a roster.
            clear.Click += (s, e) =>
            {
                roster.Clear();
                lastRead = null;
                rosterSummary.Text = "No roster yet.";
                rosterSummary.Foreground = Theme.Muted;
                rosterWarnings.Hide();
                rosterCard.SetPill("Empty", Tone.Neutral);
                ClearPreview();
            };
            body.Children.Add(ButtonRow(paste, import, clear));

            rosterSummary = Small("No roster yet.", Theme.Muted, new Thickness(0, 8, 0, 6));
            body.Children.Add(rosterSummary);
            rosterWarnings = new Note(new Thickness(0, 0, 0, 6));
            body.Children.Add(rosterWarnings.Root);

            // The table itself; editing a cell marks the preview stale.
            rosterGrid = new DataGrid
            {
                ItemsSource = roster,
                AutoGenerateColumns = false,
                CanUserAddRows = true,
                CanUserDeleteRows = true,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                Height = 250,
                FontSize = 12,
                Background = Theme.CardFill,
                RowBackground = Brushes.White,
                AlternatingRowBackground = Theme.Hex("#FBF8F0"),
                AlternationCount = 2,
                BorderBrush = Theme.Rule,
                BorderThickness = new Thickness(1),
                GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
                HorizontalGridLinesBrush = Theme.TableHead,
                RowHeaderWidth = 0,
                MinRowHeight = 24,
                ColumnHeaderStyle = Theme.GridHeader,
                CellStyle = Theme.GridCell,
                Foreground = Theme.Navy
            };
            DataGridTextColumn check = Column("Check", "Check", 90);
            check.IsReadOnly = true;
            check.ElementStyle = CheckStyle();
            rosterGrid.Columns.Add(check);
            rosterGrid.Columns.Add(Column("Name", "Name", 120));
            rosterGrid.Columns.Add(Column("No.", "Number", 45));
            rosterGrid.Columns.Add(Column("Size", "Size", 50));

            // Columns from the files you use: hidden unless the roster has them, so a standard
            // on-field order doesn't grow a wall of empty boxes.
            AddExtra(Field.DepNo, "DEP no.", "DepNumber", 60);
            // The optional columns stay collapsed until LoadRoster finds them in a read roster.
            AddExtra(Field.FrontName, "Front name", "FrontName", 100);
            AddExtra(Field.SleeveName, "Sleeve name", "SleeveName", 100);
            AddExtra(Field.FrontNumber, "Front no.", "FrontNumber", 60);
            AddExtra(Field.ShortsName, "Shorts name", "ShortsName", 100);
            AddExtra(Field.ShortsNumber, "Shorts no.", "ShortsNumber", 60);
            AddExtra(Field.ShortsSize, "Shorts size", "ShortsSize", 60);
            // Remarks is always visible; a pattern name in Remarks picks that pattern's pages.
            rosterGrid.Columns.Add(Column("Remarks", "Remarks", 120));

            // Any cell edit makes the preview stale.
            rosterGrid.CellEditEnding += (s, e) => ClearPreview();

            // The Border clips the grid to its rounded corners.
            body.Children.Add(new Border { Child = rosterGrid, CornerRadius = new CornerRadius(6), ClipToBounds = true });
            return rosterCard.Root;
        }

        /// <summary>A roster column hidden until a read roster has it.</summary>
        private void AddExtra(Field f, string header, string property, double width)
        {
            DataGridTextColumn column = Column(header, property, width);
            column.Visibility = Visibility.Collapsed;
            // The column is stored under its field, so LoadRoster can switch its visibility from
            // the read roster's columns.
            extraColumns[f] = column;
            rosterGrid.Columns.Add(column);
        }

        /// <summary>
        /// Each column binds two-way to a RosterRow property. A value reaches the row when the cell
        /// loses focus, which is why PreviewLayout commits the open edit before reading rows.
        /// </summary>
        private static DataGridTextColumn Column(string header, string property, double width)
        {
            Style cell = new Style(typeof(TextBlock));
            cell.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(5, 3, 5, 3)));
            cell.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
            // The TextBlock style pads and centres each cell's text when it isn't being edited.
            return new DataGridTextColumn
            {
                Header = header,
                Binding = new Binding(property) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.LostFocus },
                Width = new DataGridLength(width),
                ElementStyle = cell
            };
        }

        /// <summary>
        /// Red semibold wrapped text, so a problem in the Check column stands out on its row.
        /// </summary>
        private static Style CheckStyle()
        {
            return new Style(typeof(TextBlock))
            {
                Setters =
                {
                    new Setter(TextBlock.ForegroundProperty, Theme.ErrorText),
                    new Setter(TextBlock.FontWeightProperty, FontWeights.SemiBold),
                    new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
                    new Setter(FrameworkElement.MarginProperty, new Thickness(5, 3, 5, 3))
                }
            };
        }

        // ------------------------------------------------------------------ options

        private UIElement BuildOptions()
        {
            // The options here apply to the current job only; the printer line repeats the saved
            // settings.
            optionsCard = new Card("3", "Options", collapsible: false);
            StackPanel body = optionsCard.Body;

            // Printer summary with the "change" shortcut.
            DockPanel printer = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            TextBlock change = new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
            Hyperlink changeLink = new Hyperlink(new Run("Change")) { Foreground = Theme.Bronze, FontWeight = FontWeights.SemiBold };
            // Opens the Shop settings card and scrolls to it, so the printer line leads straight
            // to where it is set.
            changeLink.Click += (s, e) => { settingsCard.IsOpen = true; settingsCard.Root.BringIntoView(); };
            change.Inlines.Add(changeLink);
            DockPanel.SetDock(change, Dock.Right);
            printer.Children.Add(change);
            printerText = new TextBlock
            {
                Text = PrinterSummary(),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = Theme.Navy,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            printer.Children.Add(printerText);
            body.Children.Add(new Border
            {
                Child = printer,
                Background = Theme.TableHead,
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 7, 10, 7),
                Margin = new Thickness(0, 0, 0, 10)
            });

            sleevesBox = MakeCheck("This garment has sleeves");
            shortsBox = MakeCheck("Include shorts");
            // Shorts start checked. CheckDesign unchecks and disables the box when the file has no
            // shorts pages.
            shortsBox.IsChecked = true;
            uprightBox = MakeCheck("Keep every piece upright (never turn)");
            // Starts from the saved upright default; SaveSettings resets it when the defaults
            // change.
            uprightBox.IsChecked = settings.Upright;
            uprightBox.Margin = new Thickness(0, 0, 0, 10);
            // Any change to these boxes makes the preview stale. The handlers are attached after
            // the starting values are set, so setup doesn't clear anything.
            foreach (CheckBox box in new[] { sleevesBox, shortsBox, uprightBox })
            {
                box.Checked += (s, e) => ClearPreview();
                box.Unchecked += (s, e) => ClearPreview();
                body.Children.Add(box);
            }

            gapBox = Input();
            // Up to three decimals, so a gap of 0.35 shows as "0.35" and 0.125 as "0.125".
            gapBox.Text = settings.Gap.ToString("0.###", CultureInfo.InvariantCulture);
            gapBox.TextChanged += (s, e) => ClearPreview();
            jobBox = Input();
            // The gap column gets a fixed 84 pixels, and the job name takes the rest of the row.
            body.Children.Add(Row(LabeledField("Gap (in)", gapBox), LabeledField("Job / client name", jobBox), 84));
            return optionsCard.Root;
        }

        // ------------------------------------------------------------------ preview

        private UIElement BuildPreview()
        {
            // The pill stays empty until DrawPreview writes the canvas count and length.
            previewCard = new Card("4", "Layout preview", collapsible: false);
            StackPanel body = previewCard.Body;
            previewSummary = Small("Paste a roster, then click Preview layout. Nothing in your file changes.", Theme.Muted,
                new Thickness(0, 0, 0, 8));
            body.Children.Add(previewSummary);
            previewButton = MakeButton("Preview layout", Theme.PrimaryButton);
            previewButton.Click += (s, e) => PreviewLayout();
            busyButtons.Add(previewButton);
            body.Children.Add(previewButton);

            // The legend shows only while a preview is drawn; ClearPreview hides it again.
            previewLegend = new WrapPanel { Margin = new Thickness(0, 10, 0, 0), Visibility = Visibility.Collapsed };
            previewLegend.Children.Add(Swatch(BodyFill, "Body"));
            previewLegend.Children.Add(Swatch(ShortsFill, "Shorts"));
            previewLegend.Children.Add(Swatch(SleeveFill, "Sleeves"));
            body.Children.Add(previewLegend);

            // DrawPreview fills this panel with a header and a scaled canvas for each print.
            previewCanvases = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
            body.Children.Add(previewCanvases);
            return previewCard.Root;
        }

        /// <summary>
        /// A 10-pixel colour square and its label, used in the preview legend.
        /// </summary>
        private static UIElement Swatch(Brush fill, string label)
        {
            StackPanel row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 12, 0) };
            row.Children.Add(new Border
            {
                Width = 10, Height = 10,
                CornerRadius = new CornerRadius(2),
                Background = fill,
                VerticalAlignment = VerticalAlignment.Center
            });
            row.Children.Add(new TextBlock { Text = label, FontSize = 11.5, Foreground = Theme.Muted, Margin = new Thickness(5, 0, 0, 0) });
            return row;
        }

        // ------------------------------------------------------------------ export

        private UIElement BuildExport()
        {
            // Export stays off until DrawPreview keeps a usable plan.
            exportCard = new Card("5", "Export", collapsible: false);
            exportCard.SetPill("Preview first", Tone.Neutral);
            exportText = Small("Builds the PRINT pages from the preview, fills every name, number and DEP number, and saves the print files, the job sheet and the job list (CSV) in the job folder. The shirts count on your plan.",
                Theme.Muted, new Thickness(0, 0, 0, 8));
            exportCard.Body.Children.Add(exportText);
            exportButton = MakeButton("Export", Theme.GoldButton);
            // Export starts disabled; only DrawPreview turns it on, and ClearPreview turns it off
            // again.
            exportButton.IsEnabled = false;
            exportButton.Click += (s, e) => Export();
            exportCard.Body.Children.Add(exportButton);
            return exportCard.Root;
        }

        // ------------------------------------------------------------------ update banner

        private UIElement BuildUpdateBanner()
        {
            // The banner stays collapsed until CheckForUpdates finds a newer version.
            StackPanel stack = new StackPanel();
            updateText = new TextBlock { FontSize = 12, Foreground = Theme.WarnText, TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold };
            updateButton = MakeButton("Update now", Theme.GoldButton);
            updateButton.HorizontalAlignment = HorizontalAlignment.Left;
            updateButton.Margin = new Thickness(0, 8, 0, 0);
            updateButton.Click += (s, e) => StartUpdate();
            stack.Children.Add(updateText);
            stack.Children.Add(updateButton);
            // A gold left edge on a warning fill, placed first in the card stack so it sits above
            // the settings.
            updateBanner = new Border
            {
                Child = stack,
                Background = Theme.WarnFill,
                BorderBrush = Theme.Gold,
                BorderThickness = new Thickness(3, 0, 0, 0),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 8, 10, 10),
                Margin = new Thickness(0, 0, 0, 10),
                Visibility = Visibility.Collapsed
            };
            return updateBanner;
        }

        /// <summary>
        /// The version line, a manual update check, and a hidden update link that CheckForUpdates
        /// fills when a newer version is found.
        /// </summary>
        private UIElement BuildFooter()
        {
            StackPanel footer = new StackPanel { Margin = new Thickness(0, 4, 0, 10) };
            TextBlock check = new TextBlock { FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 0) };
            Hyperlink link = new Hyperlink(new Run("Check for updates")) { Foreground = Theme.Bronze, FontWeight = FontWeights.SemiBold };
            // A manual check reports every outcome, including "newest version" and errors.
            link.Click += (s, e) => CheckForUpdates(false);
            check.Inlines.Add(link);
            // Stays collapsed until an update is found, then holds a second way to start it.
            footerUpdate = new TextBlock { FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 0), Visibility = Visibility.Collapsed };
            StackPanel legend = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            footer.Children.Add(legend);
            footer.Children.Add(check);
            footer.Children.Add(footerUpdate);
            legend.Children.Add(Theme.OwlMark(14, Theme.Ivory));
            legend.Children.Add(new TextBlock
            {
                Text = "Ralnolia " + RalnoliaApi.Version + " · support@rosterprint.example",
                FontSize = 11,
                Foreground = Theme.Muted,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0)
            });
            return footer;
        }

        /// <summary>Asks whether there is a newer version. quiet = the startup check (silent on "nothing new").</summary>
        private void CheckForUpdates(bool quiet)
        {
            // No check runs during an update, so the banner can't be redrawn over download or
            // install progress.
            if (updating) return;
            if (!quiet) statusNote.Show("Checking for updates…", Tone.Neutral);
            // The check runs on a pool thread, and its result is handled back on the UI thread
            // through the Dispatcher.
            Task.Run(() => Updater.Check()).ContinueWith(t => Dispatcher.BeginInvoke((Action)(() =>
            {
                if (t.IsFaulted)
                {
                    if (!quiet) ShowStatus(t.Exception.GetBaseException().Message);
                    return;
                }
                UpdateInfo info = t.Result;
                // A null result means nothing newer; only a manual check says so.
                if (info == null)
                {
                    if (!quiet) statusNote.Show("Ralnolia " + RalnoliaApi.Version + " is the newest version.", Tone.Ok);
                    return;
                }
                // A found update always shows the banner and the footer link, even on the quiet
                // startup check; quiet only skips the status message.
                pendingUpdate = info;
                updateText.Text = "Ralnolia " + info.VersionText + " is ready (you have " + RalnoliaApi.Version + ", download " + info.SizeText + ").";
                updateButton.Content = "Update now";
                updateButton.IsEnabled = true;
                updateBanner.Visibility = Visibility.Visible;
                footerUpdate.Inlines.Clear();
                Hyperlink link = new Hyperlink(new Run("Update to " + info.VersionText + " now")) { Foreground = Theme.Bronze, FontWeight = FontWeights.Bold };
                link.Click += (s, e) => StartUpdate();
                footerUpdate.Inlines.Add(link);
                footerUpdate.Visibility = Visibility.Visible;
                // Only a manual check scrolls to the banner; a failed scroll is ignored.
                if (!quiet)
                {
                    statusNote.Show("Ralnolia " + info.VersionText + " is ready. Click Update now (top of the panel, or the link at the bottom).", Tone.Ok);
                    try { updateBanner.BringIntoView(); } catch (Exception) { }
                }
            })));
        }

        /// <summary>Downloads the new version and, when it is ready, runs its installer.</summary>
        private void StartUpdate()
        {
            // Works from the update kept by CheckForUpdates and moves the button through its
            // states: Downloading, then Try again on failure, Install when the permission prompt
            // was declined, or Waiting for CorelDRAW to close once the installer has started.
            UpdateInfo info = pendingUpdate;
            // With no update found, or one already running, the click does nothing.
            if (info == null || updating) return;
            if (MessageBox.Show("Download Ralnolia " + info.VersionText + " (" + info.SizeText + ") now?\n\n" +
                "When it is ready, Windows asks for permission to install. Then save your work and close CorelDRAW: the update installs by itself and CorelDRAW opens again.\n\n" +
                "Your license, settings and credits stay as they are.",
                "Ralnolia update", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            // Set before any work starts, so a second click or an update check can't start over
            // it.
            updating = true;
            updateButton.IsEnabled = false;
            updateButton.Content = "Downloading…";
            statusNote.Show("Downloading Ralnolia " + info.VersionText + "…", Tone.Neutral);

            // Progress messages come from the download thread, so each is passed to the Dispatcher
            // before it touches the banner or the status note.
            Action<string> progress = msg => Dispatcher.BeginInvoke((Action)(() =>
            {
                updateText.Text = msg;
                statusNote.Show(msg, Tone.Neutral);
            }));

            // The download runs on a pool thread, and its result, the downloaded file for
            // StartInstall, is handled on the UI thread.
            Task.Run(() => Updater.Download(info, progress)).ContinueWith(t => Dispatcher.BeginInvoke((Action)(() =>
            {
                // A failed download clears updating and offers Try again with the same update.
                if (t.IsFaulted)
                {
                    updating = false;
                    updateText.Text = "Ralnolia " + info.VersionText + " is ready.";
                    updateButton.Content = "Try again";
                    updateButton.IsEnabled = true;
                    ShowStatus(t.Exception.GetBaseException().Message);
                    return;
                }
                bool accepted;
                try
                {
                    // Returns false when the Windows permission prompt is declined. An exception
                    // means the installer couldn't start at all.
                    accepted = Updater.StartInstall(t.Result);
                }
                catch (Exception e)
                {
                    updating = false;
                    updateButton.Content = "Try again";
                    updateButton.IsEnabled = true;
                    ShowStatus("The installer could not start: " + e.Message);
                    return;
                }
                if (!accepted)
                {
                    // Permission prompt declined: nothing was installed, so let the user retry.
                    updating = false;
                    updateText.Text = "The update is downloaded. Windows' permission prompt was closed, so nothing was installed yet.";
                    statusNote.Show(updateText.Text + " Click Install (top of the panel) and choose Yes.", Tone.Warn);
                    updateButton.Content = "Install";
                    updateButton.IsEnabled = true;
                    return;
                }
                // After the installer has started, updating stays true and the button stays
                // disabled, so nothing more can start until CorelDRAW closes.
                updateText.Text = "Almost done: save your work and close CorelDRAW. Ralnolia " + info.VersionText + " installs and CorelDRAW opens again.";
                statusNote.Show(updateText.Text, Tone.Ok);
                updateButton.Content = "Waiting for CorelDRAW to close";
            })));
        }

        // ------------------------------------------------------------------ small helpers

        private static string Fmt(double v) { return v.ToString("0.##", CultureInfo.InvariantCulture); }

        private static Button MakeButton(string text, Style style)
        {
            return new Button { Content = text, Style = style };
        }

        private static TextBox Input()
        {
            return new TextBox { Style = Theme.InputBox };
        }

        /// <summary>
        /// Fills a combo with the given strings in order, so the selected index lines up with the
        /// matching code array.
        /// </summary>
        private static ComboBox Combo(string[] items)
        {
            ComboBox box = new ComboBox { Style = Theme.Combo };
            foreach (string item in items)
                box.Items.Add(item);
            return box;
        }

        private static CheckBox MakeCheck(string text)
        {
            return new CheckBox { Content = text, Style = Theme.Check, Margin = new Thickness(0, 0, 0, 6) };
        }

        private static UIElement LabeledField(string label, UIElement input)
        {
            return new StackPanel
            {
                Margin = new Thickness(0, 0, 0, 9),
                Children =
                {
                    new TextBlock { Text = label, FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = Theme.Muted, Margin = new Thickness(0, 0, 0, 3), TextWrapping = TextWrapping.Wrap },
                    input
                }
            };
        }

        /// <summary>
        /// Two controls side by side with a 10-pixel gap. firstWidth above 0 fixes the first column
        /// in pixels; otherwise the two columns share the width equally.
        /// </summary>
        private static Grid Row(UIElement a, UIElement b, double firstWidth = 0)
        {
            Grid grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = firstWidth > 0 ? new GridLength(firstWidth) : new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(10) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                },
                Children = { a }
            };
            // The second control goes to column 2, past the 10-pixel spacer column.
            Grid.SetColumn(b, 2);
            grid.Children.Add(b);
            return grid;
        }

        private static TextBlock Small(string text, Brush color, Thickness margin)
        {
            return new TextBlock { Text = text, FontSize = 12, Foreground = color, TextWrapping = TextWrapping.Wrap, Margin = margin };
        }

        /// <summary>
        /// Lays out buttons so they wrap onto a new line when the docker is narrow.
        /// </summary>
        private static WrapPanel ButtonRow(params Button[] buttons)
        {
            WrapPanel row = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            foreach (Button b in buttons)
            {
                // The right and bottom margins space the buttons out both along a line and between
                // wrapped lines.
                b.Margin = new Thickness(0, 0, 6, 4);
                row.Children.Add(b);
            }
            return row;
        }

        /// <summary>
        /// A line of plain text followed by a link that opens url in the default browser.
        /// </summary>
        private TextBlock LinkLine(string before, string linkText, string url, Brush text, Brush link)
        {
            TextBlock block = new TextBlock
            {
                FontSize = 12,
                Foreground = text,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0),
                Inlines = { new Run(before) }
            };
            Hyperlink l = new Hyperlink(new Run(linkText)) { Foreground = link, FontWeight = FontWeights.SemiBold };
            l.Click += (s, e) => OpenInBrowser(url);
            block.Inlines.Add(l);
            return block;
        }

        /// <summary>
        /// Runs work off the UI thread, then restores the UI. The actions are passed in. Follow-up
        /// work passes hideStatus false, so the message its caller just showed stays.
        /// </summary>
        private void RunInBackground<T>(Func<T> work, Action<T> done, Action<ApiException> failed = null, bool hideStatus = true)
        {
            // Disables the busy buttons and shows the bar before the work starts. With hideStatus
            // true it also removes the last message, so a new result isn't shown next to an old
            // error.
            SetBusy(true);
            if (hideStatus) HideStatus();
            // The continuation runs on a pool thread and passes its handling to the UI thread, so
            // done and failed can change controls.
            Task.Run(work).ContinueWith(t => Dispatcher.BeginInvoke((Action)(() =>
            {
                // Busy is cleared before done runs. A done that starts its own background call
                // sets busy again, and the user sees one continuous busy spell.
                SetBusy(false);
                if (!t.IsFaulted)
                {
                    done(t.Result);
                    return;
                }
                // GetBaseException unwraps the AggregateException the task wraps errors in, so the
                // message shown is the real error.
                Exception error = t.Exception.GetBaseException();
                ApiException api = error as ApiException;
                // failed handles only ApiException. Any other error, or any error when failed is
                // null, shows its message in the status note.
                if (api != null && failed != null) failed(api);
                else ShowStatus(error.Message);
            })));
        }

        /// <summary>
        /// Not counted: one false call re-enables every busy button, even while another background
        /// call is still running.
        /// </summary>
        private void SetBusy(bool busy)
        {
            foreach (Button b in busyButtons)
                b.IsEnabled = !busy;
            busyBar.Visibility = busy ? Visibility.Visible : Visibility.Hidden;
            // "Signing in…" shows only while the signed-out panel is visible, so a refresh or
            // preview never relabels the sign-in button.
            signInButton.Content = busy && signedOutPanel.Visibility == Visibility.Visible ? "Signing in…" : "Sign in";
            previewButton.Content = busy ? "Working…" : "Preview layout";
        }

        private void ShowStatus(string message)
        {
            statusNote.Show(message, Tone.Error);
        }

        private void HideStatus()
        {
            statusNote.Hide();
        }

        // ------------------------------------------------------------------ startup

        private void OnFirstLoad(object sender, RoutedEventArgs e)
        {
            // Unsubscribing means the update check and session load run once, though Loaded can
            // fire again each time the docker is shown.
            Loaded -= OnFirstLoad;
            // The startup check is quiet: it only shows the banner when there is something newer.
            CheckForUpdates(true);
            // Loads the stored session off the UI thread. No session shows the sign-in form; a
            // session triggers a license refresh. With failed null, any load error just shows its
            // message.
            RunInBackground(() => SessionStore.Load(), s =>
            {
                session = s;
                if (session == null) { ShowSignedOut(null); return; }
                RefreshLicense();
            }, null);
        }

        /// <summary>
        /// Checks that both fields are filled, then signs in and saves the returned session on the
        /// pool thread. On success it clears the password and draws the license.
        /// </summary>
        private void SignIn()
        {
            string email = emailBox.Text.Trim();
            string password = passwordBox.Password;
            // Both fields are required; the email is trimmed and the password is used as typed.
            if (email.Length == 0 || password.Length == 0)
            {
                ShowStatus("Enter the email and password of your NorbeFen account.");
                return;
            }
            RunInBackground(() =>
            {
                SignInResult result = RalnoliaApi.SignIn(email, password);
                // The session is saved only when SignIn returned without throwing, so a failed
                // sign-in stores nothing.
                SessionStore.Save(result.Session);
                return result;
            }, r =>
            {
                // The password is cleared only on success, so a failed attempt can be retried
                // without typing it again.
                passwordBox.Clear();
                session = r.Session;
                ShowLicense(r.License);
            }, err => ShowStatus(err.Message));
        }

        /// <summary>
        /// Fetches the license for the current session; without a session it shows the sign-in form
        /// instead.
        /// </summary>
        private void RefreshLicense()
        {
            Session s = session;
            if (s == null) { ShowSignedOut(null); return; }
            // Account errors may sign the user out; see HandleAccountError.
            RunInBackground(() => RalnoliaApi.GetLicense(s), lic => ShowLicense(lic), err => HandleAccountError(err, s));
        }

        /// <summary>
        /// The session error codes listed below, or HTTP 401, remember the email, clear the stored
        /// session and show the sign-in form with the server's message. Any other error only shows
        /// the message.
        /// </summary>
        private void HandleAccountError(ApiException err, Session s)
        {
            // Session errors and any 401 sign the user out.
            if (err.Code == "signed_out" || err.Code == "session_replaced" || err.Code == "locked_other_pc" || err.Status == 401)
            {
                // The email comes from the session that failed, so a later sign-in can offer the
                // same address.
                if (s != null && !string.IsNullOrEmpty(s.Email)) lastEmail = s.Email;
                SessionStore.Clear();
                session = null;
                ShowSignedOut(err.Message);
                return;
            }
            ShowStatus(err.Message);
        }

        /// <summary>
        /// Remembers the email, clears both the stored and the in-memory session and the license,
        /// then shows the sign-in form. No server call is made.
        /// </summary>
        private void SignOut()
        {
            if (session != null && !string.IsNullOrEmpty(session.Email)) lastEmail = session.Email;
            SessionStore.Clear();
            session = null;
            license = null;
            ShowSignedOut(null);
        }

        /// <summary>
        /// Switches to the sign-in form. It refills the email only when the box is empty, so text
        /// the user already typed is kept.
        /// </summary>
        private void ShowSignedOut(string message)
        {
            signedInPanel.Visibility = Visibility.Collapsed;
            signedOutPanel.Visibility = Visibility.Visible;
            if (emailBox.Text.Length == 0) emailBox.Text = lastEmail;
            if (!string.IsNullOrEmpty(message)) ShowStatus(message);
        }

        /// <summary>
        /// Draws the plan card from a license: plan name, a pill (Can't export, Free trial or
        /// Active), shirts left with the bar, end date, machine and account lines, and the server's
        /// message. A null license only shows an error and changes nothing.
        /// </summary>
        private void ShowLicense(LicenseInfo lic)
        {
            if (lic == null) { ShowStatus("The server sent no license information. Try Refresh."); return; }
            license = lic;
            signedOutPanel.Visibility = Visibility.Collapsed;
            signedInPanel.Visibility = Visibility.Visible;

            planText.Text = (lic.PlanLabel ?? "Ralnolia").ToUpperInvariant();
            // The pill tone is Error when export is blocked, Warn for the trial, and Ok otherwise.
            if (!lic.CanExport)
                Theme.Paint(planPill, planPillText, Tone.Error);
            else if (lic.Plan == "trial")
                Theme.Paint(planPill, planPillText, Tone.Warn);
            else
                Theme.Paint(planPill, planPillText, Tone.Ok);
            planPillText.Text = !lic.CanExport ? "Can't export" : (lic.Plan == "trial" ? "Free trial" : "Active");
            double ratio;
            if (lic.ShirtsLimit.HasValue)
            {
                // A limit of 0 is treated as 1, so the ratio below never divides by zero.
                int limit = Math.Max(1, lic.ShirtsLimit.Value);
                // Shirts left is clamped to 0..limit, and a missing value counts as 0: with a
                // limit of 100, 120 left shows 100 and −5 shows 0.
                int left = Math.Max(0, Math.Min(limit, lic.ShirtsLeft.GetValueOrDefault()));
                shirtsText.Text = left + " of " + lic.ShirtsLimit.Value + " shirts left" + (lic.Plan == "trial" ? "" : " this month");
                // For example 12 left of 100 gives 0.12, so the bar fills 12% of the track.
                ratio = (double)left / limit;
            }
            else
            {
                // An unlimited plan shows the shirts used this month and a full bar.
                shirtsText.Text = "Unlimited shirts · " + lic.ShirtsUsed + " used this month";
                ratio = 1;
            }
            // The two column weights sum to 1; at ratio 1 the empty column gets weight 0 and the
            // fill takes the whole track.
            shirtsBar.ColumnDefinitions[0].Width = new GridLength(ratio, GridUnitType.Star);
            shirtsBar.ColumnDefinitions[1].Width = new GridLength(1 - ratio, GridUnitType.Star);
            // Below 15% left the fill changes colour: 12 of 100 (0.12) changes, 15 of 100 (0.15)
            // stays gold.
            shirtsFill.Background = ratio < 0.15 ? Theme.LowOnNavy : Theme.Gold;
            // The date is formatted with the current culture, for example "Trial ends March 4,
            // 2025 6:00 PM" style; with no end date the line is hidden.
            endsText.Text = lic.EndsAt.HasValue
                ? (lic.Plan == "trial" ? "Trial ends " : "Works until ") + lic.EndsAt.Value.ToString("MMMM d, yyyy h:mm tt")
                : "";
            endsText.Visibility = endsText.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

            // Shows the license's machine code, or "-" when there is none, next to this PC's
            // Windows name.
            machineText.Text = "This computer: " + (lic.MachineCode ?? "-") + " (" + Environment.MachineName + ")";
            accountText.Text = session != null && !string.IsNullOrEmpty(session.Email) ? "Signed in as " + session.Email : "";
            // Every license draw also refreshes the credit balance on the Migrate button.
            if (migRunButton != null) RefreshCredits();

            // The server's message shows as a warning when export still works and as an error when
            // it doesn't.
            if (string.IsNullOrEmpty(lic.Message))
                licenseMessage.Hide();
            else
                licenseMessage.Show(lic.Message, lic.CanExport ? Tone.Warn : Tone.Error);
        }

        // ------------------------------------------------------------------ roster

        private void PasteRoster()
        {
            // Reads text from the clipboard. A clipboard that can't be read counts as empty.
            string text;
            // Clipboard access can throw, for example when another program holds the clipboard, so
            // any failure becomes empty text.
            try { text = Clipboard.ContainsText() ? Clipboard.GetText() : ""; }
            catch (Exception) { text = ""; }
            // Whitespace-only text counts as empty.
            if (text.Trim().Length == 0)
            {
                ShowStatus("The clipboard is empty. Copy the roster rows in Excel, a job order or a quotation first.");
                return;
            }
            LoadRoster(text, "the clipboard");
        }

        /// <summary>
        /// Picks a roster file, reads it on a pool thread, and passes the text to LoadRoster under
        /// the file's name.
        /// </summary>
        private void ImportRoster()
        {
            OpenFileDialog dialog = new OpenFileDialog
            {
                Filter = RosterFiles.OpenFilter,
                Title = "Ralnolia - choose the roster file"
            };
            if (dialog.ShowDialog() != true) return;
            string path = dialog.FileName;
            // Read errors go to the status note, since no failed handler is given.
            RunInBackground(() => RosterFiles.Read(path), text => LoadRoster(text, System.IO.Path.GetFileName(path)));
        }

        /// <summary>
        /// Parses the text into rows and replaces the roster. It shows only the optional columns
        /// the read found, lists how each field was matched to a column, then runs the roster
        /// checks. The preview is cleared first, whatever the outcome.
        /// </summary>
        private void LoadRoster(string text, string source)
        {
            HideStatus();
            ClearPreview();
            RosterResult read = RosterReader.Read(text);
            // A read with no rows stops here, before roster.Clear, so the roster already in the
            // grid stays.
            if (read.Rows.Count == 0)
            {
                ShowStatus("No players found in " + source + ". Give the list a header row (NAME, NUMBER, SIZE, REMARKS), or use the Ralnolia order template.");
                return;
            }
            // The grid rows are replaced one by one, because the grid is bound to this same
            // collection object.
            lastRead = read;
            roster.Clear();
            foreach (RosterRow r in read.Rows) roster.Add(r);
            // Show the columns the roster actually has, and say how each one was recognized.
            foreach (KeyValuePair<Field, DataGridColumn> extra in extraColumns)
                extra.Value.Visibility = read.HasColumn(extra.Key) ? Visibility.Visible : Visibility.Collapsed;
            // Builds entries such as "Name = column B \"PLAYER\"" for each field the read found,
            // in the fixed order below.
            List<string> map = new List<string>();
            foreach (Field f in new[] { Field.Name, Field.Number, Field.Size, Field.Remarks, Field.DepNo,
                                        Field.FrontName, Field.SleeveName, Field.FrontNumber, Field.ShortsNumber, Field.ShortsName, Field.ShortsSize })
            {
                int col;
                if (read.Columns.TryGetValue(f, out col))
                {
                    // The header's own text is quoted only when the columns came from a header row
                    // and the index lies inside it; guessed columns show just the letter.
                    string trust = !read.Guessed && read.HeaderCells != null && col < read.HeaderCells.Length
                        ? " \"" + read.HeaderCells[col] + "\"" : "";
                    map.Add(FieldName(f) + " = column " + ColumnLetter(col) + trust);
                }
            }
            // For example "18 player(s) from the clipboard. Columns found: Name = column A
            // \"NAME\"; Size = column C \"SIZE\"."
            rosterSummary.Text = read.Rows.Count + " player(s) from " + source + ". " +
                (read.Guessed ? "No header row, so the columns were read from what is in them: " : "Columns found: ") + string.Join("; ", map) + ".";
            rosterSummary.Foreground = Theme.Navy;
            CheckRoster();
        }

        /// <summary>
        /// Looks for missing sizes, repeated numbers and a number column that looks like a row
        /// counter. It shows the findings as one warning note and sets the pill, for example "18
        /// players" in Ok, or in Warn when there is any finding.
        /// </summary>
        private void CheckRoster()
        {
            List<string> warn = new List<string>();
            // Counts rows whose size is blank or only spaces.
            int noSize = roster.Count(r => string.IsNullOrWhiteSpace(r.Size));
            if (noSize > 0) warn.Add(noSize + " row(s) have no size");
            // Numbers are trimmed before grouping, so "7" and " 7" count as the same. Blank
            // numbers are skipped, and at most 12 repeated numbers are listed.
            List<string> dup = roster.Where(r => !string.IsNullOrWhiteSpace(r.Number))
                .GroupBy(r => r.Number.Trim()).Where(g => g.Count() > 1).Select(g => g.Key).ToList();
            if (dup.Count > 0) warn.Add("Number(s) used twice: " + string.Join(", ", dup.Take(12)));
            // Only values RosterReader.LooksLikeNumber accepts are parsed as invariant integers,
            // in roster order.
            List<int> nums = roster.Select(r => r.Number).Where(RosterReader.LooksLikeNumber)
                .Select(n => int.Parse(n, CultureInfo.InvariantCulture)).ToList();
            // Five or more numbers that each go up by exactly one from the first trigger the
            // warning: 1,2,3,4,5 does, and so does 7,8,9,10,11; 1,2,3,5,6 doesn't.
            if (nums.Count >= 5 && nums.SequenceEqual(Enumerable.Range(nums[0], nums.Count)))
                warn.Add("The numbers go 1, 2, 3 ... Is that column a row counter? Fix the No. column if so.");
            if (warn.Count == 0) rosterWarnings.Hide();
            else rosterWarnings.Show("Check: " + string.Join(". ", warn) + ".", Tone.Warn);
            // The pill counts every roster row, including rows that only produced warnings.
            rosterCard.SetPill(roster.Count + " player" + (roster.Count == 1 ? "" : "s"), warn.Count == 0 ? Tone.Ok : Tone.Warn);
        }

        /// <summary>
        /// Display names for the column map in LoadRoster.
        /// </summary>
        private static string FieldName(Field f)
        {
            switch (f)
            {
                case Field.Name: return "Name";
                case Field.Number: return "Number";
                case Field.Size: return "Size";
                case Field.Remarks: return "Remarks";
                case Field.FrontName: return "Front name";
                case Field.SleeveName: return "Sleeve name";
                case Field.FrontNumber: return "Front number";
                case Field.ShortsNumber: return "Shorts number";
                case Field.ShortsName: return "Shorts name";
                case Field.DepNo: return "DEP no.";
                // Every field not listed above falls to "Shorts size".
                default: return "Shorts size";
            }
        }

        /// <summary>
        /// Turns a zero-based column index into a spreadsheet letter for up to two letters: 0 is
        /// "A", 25 is "Z", 26 is "AA", 51 is "AZ", 52 is "BA".
        /// </summary>
        private static string ColumnLetter(int j)
        {
            // The first letter appears only from index 26 on; j / 26 − 1 picks it, and j % 26
            // picks the last letter.
            return (j < 26 ? "" : ((char)('A' + j / 26 - 1)).ToString()) + ((char)('A' + j % 26)).ToString();
        }

        // ------------------------------------------------------------------ preview

        /// <summary>Text edits or a fresh option invalidate the last preview, so Export can't run on stale pieces.</summary>
        private void ClearPreview()
        {
            // Checkbox, grid and text handlers can call this during building, before the preview
            // card exists; the export part is skipped while the export card doesn't exist yet.
            if (previewCanvases == null || previewSummary == null) return;
            lastPlan = null;
            if (exportButton != null)
            {
                exportButton.IsEnabled = false;
                exportButton.Content = "Export";
                exportCard.SetPill("Preview first", Tone.Neutral);
            }
            previewCanvases.Children.Clear();
            previewLegend.Visibility = Visibility.Collapsed;
            previewCard.SetPill("", Tone.Neutral);
            previewSummary.Text = "Click Preview layout to see the canvases. Nothing in your file changes.";
            previewSummary.Foreground = Theme.Muted;
        }

        /// <summary>
        /// Commits any open cell edit, checks sign-in, non-empty rows and the gap, lists the pieces
        /// from the document on the UI thread, then plans them on a pool thread with the session,
        /// settings, gap and upright choice. DrawPreview shows the result.
        /// </summary>
        private void PreviewLayout()
        {
            HideStatus();
            // Without the commit, a cell still being edited would keep its old value in the row,
            // because cells send their value only on lost focus.
            rosterGrid.CommitEdit(DataGridEditingUnit.Row, true);
            if (session == null)
            {
                ShowStatus("Sign in first (at the top of the panel).");
                return;
            }
            // A row counts when it has a name, number or size. Blank rows, such as one the user
            // started and left empty, are skipped.
            List<RosterRow> rows = roster.Where(x => x != null && (!string.IsNullOrWhiteSpace(x.Name) || !string.IsNullOrWhiteSpace(x.Number) || !string.IsNullOrWhiteSpace(x.Size))).ToList();
            if (rows.Count == 0)
            {
                ShowStatus("Paste or import a roster first (step 2).");
                return;
            }
            double gap;
            // The gap follows the same 0 to 5 inch rule as Shop settings, and commas read as
            // points here too.
            if (!double.TryParse(gapBox.Text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out gap) || gap < 0 || gap > 5)
            {
                ShowStatus("Gap must be a number of inches from 0 to 5, for example 0.35.");
                return;
            }
            LayoutResult plan;
            // Piece listing reads the open document, so it stays on the UI thread; an error shows
            // its message and stops the preview.
            try { plan = LayoutPlan.Pieces(corelApp, rows, sleevesBox.IsChecked.GetValueOrDefault(), shortsBox.IsChecked.GetValueOrDefault()); }
            catch (Exception e)
            {
                ShowStatus(e.Message);
                return;
            }
            // Re-reads every row's bound values, so anything Pieces set on the rows, such as the
            // Check column, shows up.
            rosterGrid.Items.Refresh();
            if (plan.Pieces.Count == 0)
            {
                ShowStatus("Nothing to lay out." + (plan.Problems.Count > 0 ? " " + string.Join("; ", plan.Problems) + "." : ""));
                return;
            }
            // Session, upright choice and settings are copied to locals before the background
            // step, so later UI changes don't affect the plan.
            Session s = session;
            bool upright = uprightBox.IsChecked.GetValueOrDefault();
            ShopSettings shop = settings;
            // Plan fills the piece positions in the same LayoutResult and hands it back to
            // DrawPreview. A plan-status error refreshes the license card and shows the message;
            // other errors go to HandleAccountError.
            RunInBackground(() =>
            {
                LayoutPlan.Plan(s, plan, shop, gap, upright);
                return plan;
            }, DrawPreview, err =>
            {
                // A dead or over-limit plan matters more than the preview that failed: say it and refresh the card.
                if (err.Code == "trial_ended" || err.Code == "expired" || err.Code == "limit_reached" || err.Code == "suspended")
                {
                    RefreshLicense();
                    ShowStatus(err.Message);
                }
                else HandleAccountError(err, s);
            });
        }

        /// <summary>
        /// Keeps the plan for Export when it has pieces and canvases, sets the Export button and
        /// pills, writes the summary, and draws each canvas scaled to the docker's width with one
        /// rectangle per piece.
        /// </summary>
        private void DrawPreview(LayoutResult plan)
        {
            previewCanvases.Children.Clear();
            // A plan with no canvas lengths isn't kept, so Export can't start from it.
            lastPlan = plan.Pieces.Count > 0 && plan.CanvasLength.Count > 0 ? plan : null;
            exportButton.IsEnabled = lastPlan != null;
            exportButton.Content = lastPlan == null ? "Export" : "Export " + plan.People + " shirt" + (plan.People == 1 ? "" : "s");
            exportCard.SetPill(lastPlan == null ? "Preview first" : "Ready", lastPlan == null ? Tone.Neutral : Tone.Ok);

            // Canvases are numbered from 1; CanvasLength[c − 1] is the length of canvas c.
            int canvasCount = plan.CanvasLength.Count;
            double totalLength = plan.CanvasLength.Sum();
            int bodies = plan.Pieces.Count(p => p.Kind == PieceKind.Body);
            int shorts = plan.Pieces.Count(p => p.Kind == PieceKind.Shorts);
            int sets = plan.Pieces.Count(p => p.Kind == PieceKind.Sleeves);
            // Inches times 0.0254 gives metres: 120 in gives "3.05" m.
            string metres = (totalLength * 0.0254).ToString("0.00", CultureInfo.InvariantCulture);

            string summary = canvasCount + " canvas(es), " + Fmt(totalLength) + " in total (" + metres + " m). " +
                bodies + " bodies" + (shorts > 0 ? ", " + shorts + " shorts" : "") + (sets > 0 ? ", " + sets + " sleeve sets" : "") + ".";
            // The preview shows each player's sleeves as one block, so its lengths run longer than
            // the export's for garments with sleeves.
            if (sets > 0)
                summary += " Sleeves are shown as one block per player here; the export interlocks them, so the real canvases are shorter.";
            if (plan.Problems.Count > 0)
                summary += "\nNot laid out: " + string.Join("; ", plan.Problems) + ".";
            previewSummary.Text = summary;
            previewSummary.Foreground = plan.Problems.Count > 0 ? Theme.ErrorText : Theme.Navy;
            previewCard.SetPill(canvasCount + (canvasCount == 1 ? " canvas · " : " canvases · ") + metres + " m", plan.Problems.Count > 0 ? Tone.Warn : Tone.Ok);
            previewLegend.Visibility = Visibility.Visible;

            // Fit the canvases to the docker's width.
            double available = previewCanvases.ActualWidth;
            // Docker content wider than 120 pixels draws at its width less 2 (for the border),
            // capped at 420; a narrower or not-yet-measured panel draws at 240.
            double width = available > 120 ? Math.Min(available - 2, 420) : 240;
            // Pixels per inch: a 22 in wide plan drawn 298 pixels wide gives about 13.5, so a 30
            // in canvas is about 406 pixels tall.
            double scale = width / plan.Width;
            // Each canvas gets a header ("Print 01 / 03" and its length), then a clipped canvas at
            // least 10 pixels tall.
            for (int c = 1; c <= canvasCount; c++)
            {
                double length = plan.CanvasLength[c - 1];
                DockPanel header = new DockPanel { Width = width + 2, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 4) };
                TextBlock len = new TextBlock { Text = Fmt(length) + " in", FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = Theme.Bronze };
                DockPanel.SetDock(len, Dock.Right);
                header.Children.Add(len);
                header.Children.Add(Theme.Eyebrow("Print " + c.ToString("00") + " / " + canvasCount.ToString("00"), Theme.Navy));
                previewCanvases.Children.Add(header);
                Canvas canvas = new Canvas
                {
                    Width = width, Height = Math.Max(10, length * scale),
                    Background = CanvasGround,
                    ClipToBounds = true
                };
                foreach (Piece p in plan.Pieces.Where(x => x.Canvas == c))
                {
                    // A turned piece swaps width and height: a 10 × 20 in piece turned draws 20
                    // wide and 10 tall, times the scale.
                    double pw = (p.Rotated ? p.H : p.W) * scale;
                    double ph = (p.Rotated ? p.W : p.H) * scale;
                    Brush fill = p.Kind == PieceKind.Body ? BodyFill : (p.Kind == PieceKind.Shorts ? ShortsFill : SleeveFill);
                    Rectangle rect = new Rectangle
                    {
                        Width = Math.Max(1, pw), Height = Math.Max(1, ph),
                        Fill = fill,
                        Stroke = Theme.CardFill,
                        StrokeThickness = 0.75,
                        RadiusX = 1.5, RadiusY = 1.5,
                        ToolTip = p.Kind + " · " + p.Page + (p.Rotated ? " · turned" : "")
                    };
                    // Piece positions are in inches from the canvas's top-left corner, scaled the
                    // same as the sizes.
                    Canvas.SetLeft(rect, p.X * scale);
                    Canvas.SetTop(rect, p.Y * scale);
                    canvas.Children.Add(rect);
                    // The page label is drawn only on pieces more than 18 by 12 pixels, so small
                    // pieces aren't covered by text.
                    if (pw > 18 && ph > 12)
                    {
                        TextBlock label = new TextBlock
                        {
                            Text = p.Page,
                            FontSize = 8,
                            FontWeight = FontWeights.SemiBold,
                            Foreground = p.Kind == PieceKind.Sleeves ? Theme.Navy : Theme.Ivory
                        };
                        Canvas.SetLeft(label, p.X * scale + 3);
                        Canvas.SetTop(label, p.Y * scale + 2);
                        canvas.Children.Add(label);
                    }
                }
                previewCanvases.Children.Add(new Border { Child = canvas, BorderBrush = Theme.Rule, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), HorizontalAlignment = HorizontalAlignment.Left });
            }
        }

        // ------------------------------------------------------------------ export

        private void Export()
        {
            // Checks the kept preview, session, open document and shirt count. It then asks about
            // old PRINT pages, confirms, and creates the job folder. After the server approves,
            // the build runs on the UI thread, and the finish call always follows with the shirts
            // that count.
            HideStatus();
            LayoutResult plan = lastPlan;
            // Export works only from the kept preview, never from the current grid; any change
            // since the preview has already cleared it.
            if (plan == null) { ShowStatus("Click Preview layout first."); return; }
            if (session == null) { ShowStatus("Sign in first (at the top of the panel)."); return; }
            if (corelApp == null || corelApp.ActiveDocument == null)
            {
                ShowStatus("Open your master file first.");
                return;
            }
            int shirts = plan.People;
            if (shirts < 1)
            {
                ShowStatus("Nothing to export.");
                return;
            }
            // Without a job name, the active document's file name without its extension is used; a
            // failure to read it leaves the job blank.
            string job = jobBox.Text.Trim();
            if (job.Length == 0)
            {
                try { job = System.IO.Path.GetFileNameWithoutExtension(corelApp.ActiveDocument.Name ?? ""); }
                catch (Exception) { job = ""; }
            }
            // Old PRINT pages can be kept (No), removed (Yes) or the export stopped (Cancel).
            int old = ExportJob.CountPrintPages(corelApp);
            bool clearOld = false;
            if (old > 0)
            {
                MessageBoxResult answer = MessageBox.Show(old + " PRINT page(s) from an earlier export are still in this file.\n\nRemove them before building the new ones?",
                    "Ralnolia Export", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (answer == MessageBoxResult.Cancel) return;
                clearOld = answer == MessageBoxResult.Yes;
            }
            if (MessageBox.Show("Export " + shirts + " shirt(s) on " + plan.CanvasLength.Count + " canvas(es), " +
                plan.CanvasLength.Sum().ToString("0.0", CultureInfo.InvariantCulture) + " in?\n\nThese " + shirts + " shirts count on your plan." +
                (string.IsNullOrEmpty(job) ? "" : "\nJob: " + job),
                "Ralnolia Export", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            string folder;
            // The folder is made before asking the server, so a bad drive or path stops the export
            // before anything is approved.
            try { folder = ExportJob.MakeFolder(settings, job); }
            catch (Exception e)
            {
                ShowStatus("Ralnolia can't create the export folder: " + e.Message + " Check the drive, or change the folder in Shop settings.");
                return;
            }

            Session s = session;
            ShopSettings shop = settings;
            // A fresh identifier is made for each export click and sent with the approval request.
            string requestId = Guid.NewGuid().ToString("N");
            RunInBackground(() => RalnoliaApi.ApproveExport(s, requestId, shirts, job), approval =>
            {
                ExportResult result = null;
                try
                {
                    exportText.Text = "Exporting… CorelDRAW is busy until the files are written.";
                    // The build changes the document on the UI thread, which stays blocked until
                    // the files are written; the busy text set just before may not redraw first.
                    result = ExportJob.Build(corelApp, plan, shop, job, folder, clearOld);
                }
                catch (Exception e)
                {
                    ShowStatus("The export stopped: " + e.Message + " Nothing was counted. Press Ctrl+Z to remove the partial PRINT pages.");
                }
                // Shirts count only when the build returned and wrote at least one file; a thrown
                // build or zero files reports 0.
                int exported = result != null && result.Files > 0 ? shirts : 0;
                // Always close the export, even when the build failed.
                RunInBackground(() => RalnoliaApi.FinishExport(s, approval.Id, exported), lic => ShowLicense(lic),
                    err => HandleAccountError(err, s), hideStatus: false);
                // A finished build shows its summary. Otherwise the export text points to the
                // error already in the status note.
                if (result != null) ShowExport(result, shirts);
                else exportText.Text = "The export didn't finish. Fix the problem shown below and export again.";
            }, err =>
            {
                // Plan-status errors refresh the license card before showing the message, as in
                // PreviewLayout; other errors may sign the user out.
                if (err.Code == "trial_ended" || err.Code == "expired" || err.Code == "limit_reached" || err.Code == "suspended")
                {
                    RefreshLicense();
                    ShowStatus(err.Message);
                }
                else HandleAccountError(err, s);
            });
        }

        /// <summary>
        /// Writes a summary of shirts, canvases, length, files and folder, followed by one line per
        /// warning and per error. The text colour and pill follow the worst finding: errors, then
        /// warnings, then Ok.
        /// </summary>
        private void ShowExport(ExportResult r, int shirts)
        {
            List<string> body = new List<string>();
            body.Add("Done: " + shirts + " shirts, " + r.Canvases + " canvas(es), " +
                r.TotalLength.ToString("0.0", CultureInfo.InvariantCulture) + " in (" +
                (r.TotalLength * 0.0254).ToString("0.00", CultureInfo.InvariantCulture) + " m). " +
                r.Files + " print file(s), the job sheet and the job list are in:");
            body.Add(r.Folder);
            foreach (string w in r.Warnings) body.Add("! " + w);
            foreach (string err in r.Errors) body.Add("Not exported: " + err);
            exportText.Text = string.Join("\n", body);
            exportText.Foreground = r.Errors.Count > 0 ? Theme.ErrorText : (r.Warnings.Count > 0 ? Theme.WarnText : Theme.OkText);
            exportCard.SetPill(r.Errors.Count > 0 ? "Check" : "Exported", r.Errors.Count > 0 ? Tone.Warn : Tone.Ok);
            exportButton.Content = "Export again";
            // Explorer opens on the job folder only when a file was written. A failure to open it
            // is ignored, since the folder path is already in the text.
            if (r.Files > 0)
            {
                try { Process.Start(new ProcessStartInfo("explorer.exe", "\"" + r.Folder + "\"") { UseShellExecute = true }); }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Opens url with the default browser through the shell. When that fails, the address is
        /// shown in the status note so it can be copied by hand.
        /// </summary>
        private void OpenInBrowser(string url)
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception) { ShowStatus("Open this address in your browser: " + url); }
        }
    }
}
