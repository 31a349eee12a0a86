/*
 * Builds the voice-translation screen in code and turns key presses into shortcut captures on the
 * view model. The constructor calls Populate, which registers two shared resources and several
 * class styles. Populate then assembles cards for status, device routing, voice detection,
 * push-to-talk keys, monitoring and gain, each bound by property name to the view's DataContext.
 * Clicking one of the two key buttons starts a capture, and moving focus away cancels it. While a
 * capture runs, a tunnelling KeyDown handler on the view consumes keys and passes a virtual-key
 * code and modifiers to the view model. Every handler first checks the DataContext type, so an
 * absent or different DataContext makes it do nothing.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using RealTimeTranslator.Core.Models;
using RealTimeTranslator.UI.Converters;
using RealTimeTranslator.UI.ViewModels;

namespace RealTimeTranslator.UI.Views;

public partial class VoiceTranslationView : UserControl
{
    /// <summary>
    /// The tunnel handler is registered on the view itself, so it sees keys aimed at any
    /// descendant. That includes both key buttons, whichever one holds focus.
    /// </summary>
    public VoiceTranslationView()
    {
        // Populate is static and takes this instance, so all UI construction lives in one place.
        // It writes only to this view's Resources, Styles, Content and name scope.
        Populate(this);
        // Tunnelling sees the key before the focused key button can treat Space or Enter as a click.
        AddHandler(KeyDownEvent, OnCaptureKeyDown, RoutingStrategies.Tunnel);
    }

    /// <summary>
    /// While a key capture runs, hands the pressed key to it as a Windows virtual-key code with the
    /// held modifiers. A modifier alone waits for the main key, and Esc cancels the capture.
    /// </summary>
    private void OnCaptureKeyDown(object? sender, KeyEventArgs e)
    {
        // Outside a capture the method returns without setting Handled. Ordinary typing, Space on
        // buttons and Enter in other controls then still reach their targets. A DataContext of any
        // other type counts the same as no capture.
        if (DataContext is not VoiceTranslationViewModel vm || !(vm.IsCapturingPttKey || vm.IsCapturingGamePttKey))
        {
            return;
        }
        // Handled is set before any filtering. During a capture, even a lone modifier or Esc stops
        // here and never reaches the focused control.
        e.Handled = true;
        // A modifier on its own is not a shortcut, so the early return leaves the capture running.
        // The modifiers are read later from KeyModifiers when the main key arrives. For
        // Ctrl+Shift+F5, for example, the Ctrl and Shift presses return here, and the F5 press
        // records F5 with both flags set.
        if (e.Key is Key.LeftCtrl or Key.RightCtrl or Key.LeftShift or Key.RightShift or Key.LeftAlt
            or Key.RightAlt or Key.LWin or Key.RWin)
        {
            return;
        }
        // Esc is never recorded as a key; it ends the capture instead.
        if (e.Key == Key.Escape)
        {
            // Both cancels are called without checking which capture is active, which matches what
            // the focus-loss handler does.
            vm.CancelPttCapture();
            vm.CancelGamePttCapture();
            return;
        }
        // A key with no virtual-key code arrives as 0, which the view model refuses with its message.
        var virtualKey = VoiceShortcutKey.ToVirtualKey(e.Key);
        // The flags come from the event and not from tracked key state. They reflect exactly what
        // is held at the moment the main key goes down.
        var modifiers = VoiceShortcutKey.ToModifiers(e.KeyModifiers);
        // If both capture flags were set at once, the voice key wins, and the game key capture
        // receives nothing from this press.
        if (vm.IsCapturingPttKey)
        {
            vm.CapturePttShortcut(virtualKey, modifiers);
        }
        else
        {
            // Reached only when IsCapturingGamePttKey is true, because of the guard at the top.
            vm.CaptureGamePttShortcut(virtualKey, modifiers);
        }
    }

    /// <summary>
    /// Click handler for the voice key button, attached in Populate. It only asks the view model to
    /// start capturing; the key itself arrives later through OnCaptureKeyDown.
    /// </summary>
    public void BeginCapture(object? sender, EventArgs e)
    {
        if (DataContext is VoiceTranslationViewModel vm)
        {
            vm.BeginPttCapture();
        }
    }

    /// <summary>
    /// Click handler for the game key button, attached in Populate. Like BeginCapture, it only
    /// switches the view model into capture mode and leaves key handling to OnCaptureKeyDown.
    /// </summary>
    public void BeginGameCapture(object? sender, EventArgs e)
    {
        if (DataContext is VoiceTranslationViewModel vm)
        {
            vm.BeginGamePttCapture();
        }
    }

    /// <summary>
    /// Both key buttons share this handler, so losing focus always cancels both captures, whichever
    /// one started. With a null DataContext the null-conditional makes it a no-op.
    /// </summary>
    public void OnCaptureLostFocus(object? sender, EventArgs e)
    {
        (DataContext as VoiceTranslationViewModel)?.CancelPttCapture();
        (DataContext as VoiceTranslationViewModel)?.CancelGamePttCapture();
    }

    /// <summary>
    /// Builds the whole visual tree for one view instance. One order matters: the converter and
    /// gradient go into Resources first and are then read back with FindResource, and both level
    /// meters share those two instances. Cards are built as locals and placed at the end. The
    /// status card goes in a fixed top row; the rest go in a scrolling list, in the order they are
    /// added to the final StackPanel.
    /// </summary>
    private static void Populate(VoiceTranslationView view)
    {
        // Created first, but attached to the view and completed only after Content holds the
        // finished tree.
        var nameScope = new NameScope();

        // The same converter instance serves both level meters through the levelMaskConverter
        // local read back below.
        view.Resources.Add("VoiceLevelMaskWidthConverter", CreateLevelMeterMaskWidthConverter());
        // One gradient brush instance becomes the background of both meter borders.
        view.Resources.Add("VoiceLevelGradient", CreateLevelMeterBrush());

        // Class-based styles keep every hint TextBlock alike, and Hint() only has to add the
        // class. Brushes come through DynamicResourceExtension, so the foreground follows the
        // named resource if it changes at run time instead of being fixed at build time.
        view.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("hint"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 12d),
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("Brush.FG2")),
                new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
            },
        });
        // Base fill for the status dot when neither state class is set.
        view.Styles.Add(new Style(x => x.OfType<Ellipse>().Class("status-dot"))
        {
            Setters = { new Setter(Shape.FillProperty, new DynamicResourceExtension("Brush.FG2")) },
        });
        // Added after the base rule. When the dot carries running, both rules match and this later
        // one supplies the fill.
        view.Styles.Add(new Style(x => x.OfType<Ellipse>().Class("status-dot").Class("running"))
        {
            Setters = { new Setter(Shape.FillProperty, new DynamicResourceExtension("Brush.Success")) },
        });
        // Added last. If IsRunning and IsFaulted were both true, the dot would carry all three
        // classes and this fill would apply.
        view.Styles.Add(new Style(x => x.OfType<Ellipse>().Class("status-dot").Class("faulted"))
        {
            Setters = { new Setter(Shape.FillProperty, new DynamicResourceExtension("Brush.Error")) },
        });

        // Read back from the Resources just filled. The as casts give null if a key or type ever
        // changes, and the meters would then have no mask converter or background.
        var levelMaskConverter = view.FindResource("VoiceLevelMaskWidthConverter") as IMultiValueConverter;
        var levelGradient = view.FindResource("VoiceLevelGradient") as IBrush;

        // Local factory for the many small explanatory lines. Their text is fixed rather than
        // bound, and the hint style supplies size, wrapping and colour.
        static TextBlock Hint(string text) => new TextBlock { Classes = { "hint" }, Text = text };

        // Kept in a local so its state classes can be bound after construction.
        var statusDot = new Ellipse
        {
            Classes = { "status-dot" },
            Width = 10,
            Height = 10,
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // BindClass adds or removes the class as the bound bool changes, which switches the fill
        // between the three dot styles above.
        statusDot.BindClass("running", new Binding("IsRunning"), null!);
        statusDot.BindClass("faulted", new Binding("IsFaulted"), null!);

        // The status card sits outside the scroll area, so start, stop, state, mode and errors
        // stay visible while the settings scroll. The error text sits in a ScrollViewer capped at
        // 96 units high and shown only while HasError is true. A long message therefore scrolls
        // inside it instead of pushing the layout down.
        var statusCard = new HeaderedContentControl
        {
            Header = "ステータス",
            Margin = new Thickness(0, 0, 0, 4),
            [AutomationProperties.AutomationIdProperty] = "VoiceStatusCard",
            Content = new StackPanel
            {
                Children =
                {
                    new StackPanel
                    {
                        // The start and stop buttons sit side by side at a fixed width of 140
                        // each, centred, with 8 units between them.
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Margin = new Thickness(0, 0, 0, 12),
                        Children =
                        {
                            new Button
                            {
                                // These buttons carry no IsEnabled binding of their own; whether
                                // they can be pressed follows the bound commands.
                                Content = "開始",
                                [!Button.CommandProperty] = new Binding("StartCommand"),
                                Width = 140,
                                [AutomationProperties.AutomationIdProperty] = "VoiceStart",
                            },
                            new Button
                            {
                                Content = "停止",
                                [!Button.CommandProperty] = new Binding("StopCommand"),
                                Width = 140,
                                Margin = new Thickness(8, 0, 0, 0),
                                [AutomationProperties.AutomationIdProperty] = "VoiceStop",
                            },
                        },
                    },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Children =
                        {
                            statusDot,
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("StatusText"),
                                FontSize = 14,
                                VerticalAlignment = VerticalAlignment.Center,
                                [AutomationProperties.AutomationIdProperty] = "VoiceStatus",
                            },
                        },
                    },
                    new TextBlock
                    {
                        Text = "送信モード",
                        FontSize = 12,
                        [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("Brush.FG2"),
                        Margin = new Thickness(0, 12, 0, 6),
                    },
                    new ComboBox
                    {
                        [!ItemsControl.ItemsSourceProperty] = new Binding("ModeOptions"),
                        [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedMode"),
                        [!InputElement.IsEnabledProperty] = new Binding("CanChangeMode"),
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        [AutomationProperties.NameProperty] = "送信モード",
                        [AutomationProperties.AutomationIdProperty] = "VoiceMode",
                        ItemTemplate = new FuncDataTemplate<VoiceModeOption>((_, _) => CreateVoiceModeOptionText()),
                    },
                    new ScrollViewer
                    {
                        [!Visual.IsVisibleProperty] = new Binding("HasError"),
                        Margin = new Thickness(0, 8, 0, 0),
                        MaxHeight = 96,
                        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                        [AutomationProperties.AutomationIdProperty] = "VoiceErrorPanel",
                        Content = new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("ErrorText"),
                            TextWrapping = TextWrapping.Wrap,
                            FontSize = 12,
                            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("Brush.Error"),
                            [AutomationProperties.AutomationIdProperty] = "VoiceError",
                        },
                    },
                },
            },
        };

        // Shown only while NeedsWaveLinkSetup is true. Its recheck button runs the same
        // RefreshDevicesCommand as the update button in the connection card, so both paths refresh
        // devices the same way.
        var waveLinkCard = new HeaderedContentControl
        {
            Header = "Wave Link 3 の初回設定",
            [!Visual.IsVisibleProperty] = new Binding("NeedsWaveLinkSetup"),
            [AutomationProperties.AutomationIdProperty] = "VoiceWaveLinkSetupCard",
            Content = new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    Hint("ボイス通訳用の仮想オーディオ機器がまだ見つかりません。Wave Link 3 は Windows 11 向けです。字幕翻訳だけなら導入は不要です。"),
                    new WrapPanel
                    {
                        Children =
                        {
                            new Button
                            {
                                // Both link buttons are commands on the view model; the view
                                // itself opens nothing.
                                Content = "公式からダウンロード",
                                [!Button.CommandProperty] = new Binding("DownloadWaveLinkCommand"),
                                Margin = new Thickness(0, 0, 8, 8),
                                [AutomationProperties.AutomationIdProperty] = "VoiceWaveLinkDownload",
                            },
                            new Button
                            {
                                Content = "公式の説明",
                                [!Button.CommandProperty] = new Binding("OpenWaveLinkWebsiteCommand"),
                                Margin = new Thickness(0, 0, 0, 8),
                                [AutomationProperties.AutomationIdProperty] = "VoiceWaveLinkWebsite",
                            },
                        },
                    },
                    Hint("1. 公式ダウンロードで Wave Link 3 を選び、本体と Audio Driver を導入します。権限の確認や再起動を求められた場合は、インストーラーの案内に従ってください。"),
                    Hint("2. Wave Link で翻訳音声専用の仮想入力チャンネル（例: Aux 1）を用意します。"),
                    Hint("3. ゲームへ送る Chat Mix には翻訳専用チャンネルだけを含め、物理マイク・ゲーム音・ほかの音声を外します。"),
                    Hint("4. 機器を再確認し、このアプリの送信先にその Wave Link 再生チャンネル、ゲームのマイク入力に Chat Mix (Elgato Virtual Audio) を選びます。"),
                    new Button
                    {
                        Content = "インストール後に再確認",
                        [!Button.CommandProperty] = new Binding("RefreshDevicesCommand"),
                        HorizontalAlignment = HorizontalAlignment.Left,
                        [AutomationProperties.AutomationIdProperty] = "VoiceWaveLinkRecheck",
                    },
                },
            },
        };

        // The microphone and output pickers are locked by CanEditSettings. The microphone has it
        // on the ComboBox itself, and the output has it on its whole panel, hint included. The
        // refresh button has no such binding, so the device list can be refreshed whenever its
        // command allows.
        var connectionCard = new HeaderedContentControl
        {
            Header = "音声の接続",
            Content = new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    new TextBlock { Text = "入力マイク" },
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                        Children =
                        {
                            new ComboBox
                            {
                                // Items render through CreateAudioDeviceText, which binds each
                                // VoiceAudioDevice's Name with ellipsis trimming. A long device
                                // name is cut off instead of overflowing the star column beside
                                // the refresh button.
                                [!ItemsControl.ItemsSourceProperty] = new Binding("Microphones"),
                                [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedMicrophone"),
                                [!InputElement.IsEnabledProperty] = new Binding("CanEditSettings"),
                                HorizontalAlignment = HorizontalAlignment.Stretch,
                                PlaceholderText = "マイクを選択",
                                [AutomationProperties.NameProperty] = "入力マイク",
                                [AutomationProperties.AutomationIdProperty] = "VoiceMicrophone",
                                ItemTemplate = new FuncDataTemplate<VoiceAudioDevice>((_, _) => CreateAudioDeviceText()),
                            },
                            new Button
                            {
                                [Grid.ColumnProperty] = 1,
                                Content = "更新",
                                Margin = new Thickness(8, 0, 0, 0),
                                [!Button.CommandProperty] = new Binding("RefreshDevicesCommand"),
                                [ToolTip.TipProperty] = "接続したマイクと Wave Link 3 の機器一覧を更新",
                                [AutomationProperties.NameProperty] = "機器一覧を更新",
                                [AutomationProperties.AutomationIdProperty] = "VoiceRefreshDevices",
                            },
                        },
                    },
                    new StackPanel
                    {
                        Spacing = 6,
                        [!InputElement.IsEnabledProperty] = new Binding("CanEditSettings"),
                        Children =
                        {
                            new TextBlock { Text = "送信先（Wave Link の翻訳専用チャンネル）" },
                            new ComboBox
                            {
                                [!ItemsControl.ItemsSourceProperty] = new Binding("Outputs"),
                                [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedOutput"),
                                HorizontalAlignment = HorizontalAlignment.Stretch,
                                PlaceholderText = "Wave Link の再生チャンネルを選択",
                                [AutomationProperties.NameProperty] = "送信先",
                                [AutomationProperties.AutomationIdProperty] = "VoiceOutput",
                                ItemTemplate = new FuncDataTemplate<VoiceAudioDevice>((_, _) => CreateAudioDeviceText()),
                            },
                            Hint("ゲームのマイク入力には Chat Mix (Elgato Virtual Audio) を選択します。以前の送信先設定は自動変換されないため、Wave Link のチャンネルを選び直してください。"),
                        },
                    },
                    new TextBlock
                    {
                        Classes = { "hint" },
                        [!TextBlock.TextProperty] = new Binding("DeviceStatus"),
                        [AutomationProperties.AutomationIdProperty] = "VoiceDeviceStatus",
                    },
                },
            },
        };

        // Enablement works on two levels. The checkbox follows CanEditSettings, while the
        // threshold, pre-roll and hangover pickers follow CanEditVadSettings on their panel, so
        // the two can be disabled separately. Pre-roll and hangover share one option type and one
        // item template.
        var vadCard = new HeaderedContentControl
        {
            Header = "マイクの発話検出（VAD）",
            Content = new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    new CheckBox
                    {
                        // The checkbox binding is two-way, so ticking it writes EnableVad back to
                        // the view model.
                        Content = "翻訳モードでマイクの発話を検出する",
                        [!ToggleButton.IsCheckedProperty] = new Binding("EnableVad") { Mode = BindingMode.TwoWay },
                        [!InputElement.IsEnabledProperty] = new Binding("CanEditSettings"),
                        [AutomationProperties.NameProperty] = "翻訳モードのマイク発話検出を有効にする",
                        [AutomationProperties.AutomationIdProperty] = "VoiceVadEnabled",
                    },
                    new StackPanel
                    {
                        Spacing = 6,
                        [!InputElement.IsEnabledProperty] = new Binding("CanEditVadSettings"),
                        Children =
                        {
                            new TextBlock { Text = "検出閾値" },
                            new ComboBox
                            {
                                [!ItemsControl.ItemsSourceProperty] = new Binding("VadThresholdOptions"),
                                [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedVadThreshold") { Mode = BindingMode.TwoWay },
                                HorizontalAlignment = HorizontalAlignment.Stretch,
                                [AutomationProperties.NameProperty] = "マイクの発話検出閾値",
                                [AutomationProperties.AutomationIdProperty] = "VoiceVadThreshold",
                                ItemTemplate = new FuncDataTemplate<VadThresholdOption>((_, _) => CreateVadThresholdOptionText()),
                            },
                            new TextBlock { Text = "発話冒頭の保持時間", Margin = new Thickness(0, 4, 0, 0) },
                            new ComboBox
                            {
                                [!ItemsControl.ItemsSourceProperty] = new Binding("VadPreRollOptions"),
                                [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedVadPreRoll") { Mode = BindingMode.TwoWay },
                                HorizontalAlignment = HorizontalAlignment.Stretch,
                                [AutomationProperties.NameProperty] = "マイクの発話冒頭の保持時間",
                                [AutomationProperties.AutomationIdProperty] = "VoiceVadPreRoll",
                                ItemTemplate = new FuncDataTemplate<VadDurationOption>((_, _) => CreateVadDurationOptionText()),
                            },
                            new TextBlock { Text = "発話末尾の保持時間", Margin = new Thickness(0, 4, 0, 0) },
                            new ComboBox
                            {
                                [!ItemsControl.ItemsSourceProperty] = new Binding("VadHangoverOptions"),
                                [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedVadHangover") { Mode = BindingMode.TwoWay },
                                HorizontalAlignment = HorizontalAlignment.Stretch,
                                [AutomationProperties.NameProperty] = "マイクの発話末尾の保持時間",
                                [AutomationProperties.AutomationIdProperty] = "VoiceVadHangover",
                                ItemTemplate = new FuncDataTemplate<VadDurationOption>((_, _) => CreateVadDurationOptionText()),
                            },
                        },
                    },
                    Hint("閾値を上げるほど小さな音を検出しにくくなります。冒頭・末尾の保持時間は、それぞれ発話の前後を残す長さです。字幕とは別に保存され、次の開始から適用されます。原音送信には適用されません。"),
                },
            },
        };

        // Built as a local because its Click and LostFocus handlers are attached after
        // construction. Its label comes from PttCaptureButtonText, so the view model decides what
        // the button shows during and outside a capture.
        var pttKeyButton = new Button
        {
            [!ContentControl.ContentProperty] = new Binding("PttCaptureButtonText"),
            [!InputElement.IsEnabledProperty] = new Binding("CanCapturePttKey"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            [AutomationProperties.NameProperty] = "発話キーを登録",
            [AutomationProperties.AutomationIdProperty] = "VoicePttKey",
        };
        // Clicking only begins a capture. The next non-modifier key then arrives through the
        // view's tunnel handler, not through this button.
        pttKeyButton.Click += view.BeginCapture;
        // Moving focus away cancels any pending capture, so the tunnel handler stops marking keys
        // as handled once the user has gone elsewhere.
        pttKeyButton.LostFocus += view.OnCaptureLostFocus;

        // CanEditSettings on the outer panel disables every child, including the push-to-talk
        // checkbox and key button. The key button also needs CanCapturePttKey, because a control
        // is enabled only when it and all its ancestors are.
        var translationCard = new HeaderedContentControl
        {
            Header = "翻訳と送信",
            Content = new StackPanel
            {
                Spacing = 10,
                [!InputElement.IsEnabledProperty] = new Binding("CanEditSettings"),
                Children =
                {
                    new TextBlock { Text = "相手へ送る言語" },
                    new ComboBox
                    {
                        [!ItemsControl.ItemsSourceProperty] = new Binding("OutputLanguageOptions"),
                        [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedLanguage"),
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        [AutomationProperties.NameProperty] = "相手へ送る言語",
                        [AutomationProperties.AutomationIdProperty] = "VoiceLanguage",
                        ItemTemplate = new FuncDataTemplate<OutputLanguageOption>((_, _) => CreateOutputLanguageOptionText()),
                    },
                    Hint("API設定の OpenAI API キーを使用します。字幕側とは別の言語を選べます。"),
                    new StackPanel
                    {
                        Spacing = 6,
                        Children =
                        {
                            new CheckBox
                            {
                                // The checkbox has no IsEnabled binding of its own; it is locked
                                // only through the panel's CanEditSettings.
                                Content = "押している間だけ送信",
                                [!ToggleButton.IsCheckedProperty] = new Binding("PushToTalkEnabled"),
                                VerticalAlignment = VerticalAlignment.Center,
                                [AutomationProperties.NameProperty] = "押している間だけ送信（PTT）",
                                [AutomationProperties.AutomationIdProperty] = "VoicePttEnabled",
                            },
                            pttKeyButton,
                        },
                    },
                    Hint("キーのボタンを押して、登録したいキーや Ctrl・Shift・Alt・Win との組み合わせを押し、離してください。Esc でキャンセルします。「押している間だけ送信」をオフにすると、発話キーを使いません。翻訳モードではマイクの発話検出設定に従います。"),
                },
            },
        };

        // Unlike the voice key button, this one sits in a card with no panel-level CanEditSettings
        // binding. Only CanCaptureGamePttKey governs whether it can be pressed.
        var gamePttKeyButton = new Button
        {
            [!ContentControl.ContentProperty] = new Binding("GamePttCaptureButtonText"),
            [!InputElement.IsEnabledProperty] = new Binding("CanCaptureGamePttKey"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            [AutomationProperties.NameProperty] = "ゲーム送信用PTTキーを登録",
            [AutomationProperties.AutomationIdProperty] = "GamePttKey",
        };
        // Starts the game key capture; the key itself then reaches the view model through the same
        // tunnel handler, which routes it by the IsCapturingGamePttKey flag.
        gamePttKeyButton.Click += view.BeginGameCapture;
        // This button shares the focus-loss handler with the voice key button, and that handler
        // cancels both captures.
        gamePttKeyButton.LostFocus += view.OnCaptureLostFocus;

        // Here only the checkbox is tied to CanEditSettings, so the key button can stay usable
        // while the rest of the settings are locked.
        var gamePttCard = new HeaderedContentControl
        {
            Header = "ゲーム送信用PTT",
            Content = new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    new CheckBox
                    {
                        // Two-way by default, the checkbox writes GamePushToTalkEnabled back as it
                        // is toggled.
                        Content = "音声送信に合わせてゲームのPTTキーを自動で押す",
                        [!ToggleButton.IsCheckedProperty] = new Binding("GamePushToTalkEnabled"),
                        [!InputElement.IsEnabledProperty] = new Binding("CanEditSettings"),
                        [AutomationProperties.NameProperty] = "ゲーム送信用PTTを有効にする",
                        [AutomationProperties.AutomationIdProperty] = "GamePttEnabled",
                    },
                    gamePttKeyButton,
                    Hint("ボタンを押し、登録したいキーや Ctrl・Shift・Alt・Win との組み合わせを押して離してください。Esc でキャンセルします。ゲーム側にも同じキーを割り当て、ゲームを前面にしてください。マイクの発話キーとは別の主キーを使います。"),
                    Hint("送話開始の100 ms前にキーを押し、実音の末尾から300 ms後に離します。停止・異常・モード切替でも離します。ゲームによっては合成キーを受け付けない場合があります。"),
                },
            },
        };

        // The picker follows CanEditMonitorOutput rather than CanEditSettings. The toggle takes
        // both its label and its command from the view model, so one button serves to start and to
        // stop listening.
        var monitorCard = new HeaderedContentControl
        {
            Header = "訳音声の試聴",
            [AutomationProperties.AutomationIdProperty] = "VoiceMonitorCard",
            Content = new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    new TextBlock { Text = "試聴するヘッドホン・スピーカー" },
                    new ComboBox
                    {
                        [!ItemsControl.ItemsSourceProperty] = new Binding("MonitorOutputs"),
                        [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedMonitorOutput"),
                        [!InputElement.IsEnabledProperty] = new Binding("CanEditMonitorOutput"),
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        [AutomationProperties.NameProperty] = "試聴先",
                        [AutomationProperties.AutomationIdProperty] = "VoiceMonitorOutput",
                        ItemTemplate = new FuncDataTemplate<VoiceAudioDevice>((_, _) => CreateAudioDeviceText()),
                    },
                    new Button
                    {
                        [!ContentControl.ContentProperty] = new Binding("MonitorButtonText"),
                        [!Button.CommandProperty] = new Binding("ToggleMonitoringCommand"),
                        [AutomationProperties.AutomationIdProperty] = "VoiceMonitorToggle",
                    },
                    new TextBlock
                    {
                        Classes = { "hint" },
                        [!TextBlock.TextProperty] = new Binding("MonitorStatusText"),
                        [AutomationProperties.AutomationIdProperty] = "VoiceMonitorStatus",
                    },
                    Hint("「翻訳音声を送信」で開始したあとに試聴できます。ヘッドホンを推奨します。スピーカーの音がマイクに戻らないようにしてください。"),
                },
            },
        };

        // The section has three grid rows: a level meter with a clip lamp, a label with the level
        // readout, and the gain slider with a reset button, followed by the gain as text. The
        // value line uses a three-section format that gives positive values a plus sign, negative
        // values a minus and zero plain digits. So 2.5 shows as +2.5 dB, -6 as -6.0 dB and 0 as
        // 0.0 dB. A value such as -0.04 rounds to zero in the negative section and is then shown
        // through the zero section as 0.0 dB.
        var inputGainSection = new StackPanel
        {
            Spacing = 6,
            Children =
            {
                new TextBlock { Text = "マイク入力ゲイン" },
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Children =
                    {
                        new Border
                        {
                            // The meter is drawn by masking, not by resizing a bar. The outer
                            // border paints the full gradient and clips to its rounded bounds, and
                            // the right-aligned inner border covers it from the right edge inward.
                            // The inner border's width comes from the shared converter, fed with
                            // InputLevelNorm and the width of the nearest Border ancestor in the
                            // visual tree, which is this outer border. That binding follows
                            // Bounds.Width, so the mask is recomputed whenever the meter is
                            // resized. The clip lamp beside it keeps a dim backing and shows its
                            // inner border only while IsInputClipping is true.
                            Height = 14,
                            CornerRadius = new CornerRadius(3),
                            ClipToBounds = true,
                            Background = levelGradient,
                            [AutomationProperties.NameProperty] = "マイク入力レベル（ゲイン適用後）",
                            [AutomationProperties.AutomationIdProperty] = "VoiceInputLevel",
                            Child = new Border
                            {
                                HorizontalAlignment = HorizontalAlignment.Right,
                                Background = new ImmutableSolidColorBrush(0xD00F1419),
                                [!Layoutable.WidthProperty] = new MultiBinding
                                {
                                    Converter = levelMaskConverter,
                                    Bindings =
                                    {
                                        new Binding("InputLevelNorm"),
                                        new Binding("Bounds.Width")
                                        {
                                            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                                            {
                                                AncestorType = typeof(Border),
                                                Tree = TreeType.Visual,
                                            },
                                        },
                                    },
                                },
                            },
                        },
                        new Border
                        {
                            [Grid.ColumnProperty] = 1,
                            Width = 10,
                            Height = 14,
                            CornerRadius = new CornerRadius(2),
                            Margin = new Thickness(4, 0, 0, 0),
                            Background = new ImmutableSolidColorBrush(0x33FF4136),
                            [ToolTip.TipProperty] = "入力クリップ。音が潰れる場合は入力ゲインを下げてください。",
                            Child = new Border
                            {
                                Background = new ImmutableSolidColorBrush(0xFFFF4136),
                                CornerRadius = new CornerRadius(2),
                                [!Visual.IsVisibleProperty] = new Binding("IsInputClipping"),
                                [AutomationProperties.AutomationIdProperty] = "VoiceInputClipping",
                            },
                        },
                    },
                },
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Children =
                    {
                        Hint("レベル（ゲイン適用後）"),
                        new TextBlock
                        {
                            [Grid.ColumnProperty] = 1,
                            Classes = { "hint" },
                            [!TextBlock.TextProperty] = new Binding("InputLevelText"),
                            [AutomationProperties.AutomationIdProperty] = "VoiceInputLevelText",
                        },
                    },
                },
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Children =
                    {
                        new Slider
                        {
                            // The range of -24 to +24 dB with a tick every 6 dB gives nine marks:
                            // -24, -18, -12, -6, 0, 6, 12, 18 and 24. Dragging writes InputGainDb
                            // back through the two-way binding, and the 0 dB button beside it
                            // resets the value through ResetInputGainCommand.
                            Minimum = -24,
                            Maximum = 24,
                            [!RangeBase.ValueProperty] = new Binding("InputGainDb") { Mode = BindingMode.TwoWay },
                            TickFrequency = 6,
                            TickPlacement = TickPlacement.BottomRight,
                            VerticalAlignment = VerticalAlignment.Center,
                            [AutomationProperties.NameProperty] = "ボイス通訳の入力ゲイン",
                            [AutomationProperties.AutomationIdProperty] = "VoiceInputGain",
                        },
                        new Button
                        {
                            [Grid.ColumnProperty] = 1,
                            Content = "0 dB",
                            [!Button.CommandProperty] = new Binding("ResetInputGainCommand"),
                            Margin = new Thickness(8, 0, 0, 0),
                            [AutomationProperties.NameProperty] = "マイク入力ゲインを 0 dB に戻す",
                            [AutomationProperties.AutomationIdProperty] = "VoiceResetInputGain",
                        },
                    },
                },
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("InputGainDb") { StringFormat = "{0:+0.0;-0.0;0.0} dB" },
                    HorizontalAlignment = HorizontalAlignment.Center,
                },
            },
        };

        // Mirrors the input section control for control, bound instead to OutputLevelNorm,
        // IsOutputClipping, OutputLevelText, OutputGainDb and ResetOutputGainCommand. A layout
        // change in one section usually needs the same change in the other.
        var outputGainSection = new StackPanel
        {
            Spacing = 6,
            Children =
            {
                new TextBlock { Text = "送信・試聴の出力ゲイン" },
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Children =
                    {
                        new Border
                        {
                            // The same masking meter as on the input side, reusing the single
                            // gradient brush and converter instance taken from Resources.
                            Height = 14,
                            CornerRadius = new CornerRadius(3),
                            ClipToBounds = true,
                            Background = levelGradient,
                            [AutomationProperties.NameProperty] = "送信音声レベル（ゲイン適用後）",
                            [AutomationProperties.AutomationIdProperty] = "VoiceOutputLevel",
                            Child = new Border
                            {
                                HorizontalAlignment = HorizontalAlignment.Right,
                                Background = new ImmutableSolidColorBrush(0xD00F1419),
                                [!Layoutable.WidthProperty] = new MultiBinding
                                {
                                    Converter = levelMaskConverter,
                                    Bindings =
                                    {
                                        new Binding("OutputLevelNorm"),
                                        new Binding("Bounds.Width")
                                        {
                                            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                                            {
                                                AncestorType = typeof(Border),
                                                Tree = TreeType.Visual,
                                            },
                                        },
                                    },
                                },
                            },
                        },
                        new Border
                        {
                            [Grid.ColumnProperty] = 1,
                            Width = 10,
                            Height = 14,
                            CornerRadius = new CornerRadius(2),
                            Margin = new Thickness(4, 0, 0, 0),
                            Background = new ImmutableSolidColorBrush(0x33FF4136),
                            [ToolTip.TipProperty] = "出力クリップ。音が潰れる場合は出力ゲインを下げてください。",
                            Child = new Border
                            {
                                Background = new ImmutableSolidColorBrush(0xFFFF4136),
                                CornerRadius = new CornerRadius(2),
                                [!Visual.IsVisibleProperty] = new Binding("IsOutputClipping"),
                                [AutomationProperties.AutomationIdProperty] = "VoiceOutputClipping",
                            },
                        },
                    },
                },
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Children =
                    {
                        Hint("レベル（ゲイン適用後）"),
                        new TextBlock
                        {
                            [Grid.ColumnProperty] = 1,
                            Classes = { "hint" },
                            [!TextBlock.TextProperty] = new Binding("OutputLevelText"),
                            [AutomationProperties.AutomationIdProperty] = "VoiceOutputLevelText",
                        },
                    },
                },
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Children =
                    {
                        new Slider
                        {
                            // The same -24 to +24 dB range and 6 dB ticks as the input slider, so
                            // the two gains line up mark for mark.
                            Minimum = -24,
                            Maximum = 24,
                            [!RangeBase.ValueProperty] = new Binding("OutputGainDb") { Mode = BindingMode.TwoWay },
                            TickFrequency = 6,
                            TickPlacement = TickPlacement.BottomRight,
                            VerticalAlignment = VerticalAlignment.Center,
                            [AutomationProperties.NameProperty] = "ボイス通訳の出力ゲイン",
                            [AutomationProperties.AutomationIdProperty] = "VoiceOutputGain",
                        },
                        new Button
                        {
                            [Grid.ColumnProperty] = 1,
                            Content = "0 dB",
                            [!Button.CommandProperty] = new Binding("ResetOutputGainCommand"),
                            Margin = new Thickness(8, 0, 0, 0),
                            [AutomationProperties.NameProperty] = "送信・試聴の出力ゲインを 0 dB に戻す",
                            [AutomationProperties.AutomationIdProperty] = "VoiceResetOutputGain",
                        },
                    },
                },
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("OutputGainDb") { StringFormat = "{0:+0.0;-0.0;0.0} dB" },
                    HorizontalAlignment = HorizontalAlignment.Center,
                },
            },
        };

        // The transcript binding is forced to OneWay: TextBox text binds both ways by default, and
        // this read-only box should never write back to Transcript. Its height stays between 100
        // and 180, so a growing transcript scrolls inside the box instead of stretching the card.
        var gainCard = new HeaderedContentControl
        {
            Header = "音量と訳文",
            [AutomationProperties.AutomationIdProperty] = "VoiceGainCard",
            Content = new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    inputGainSection,
                    outputGainSection,
                    Hint("左へ動かすと小さく、右へ動かすと大きくなります（-24〜+24 dB）。開始後にメーターを確認し、赤いクリップ表示が点いたら下げてください。出力ゲインは Wave Link と試聴に共通で、原音モードにも適用します。"),
                    new TextBox
                    {
                        [!TextBox.TextProperty] = new Binding("Transcript") { Mode = BindingMode.OneWay },
                        IsReadOnly = true,
                        AcceptsReturn = true,
                        TextWrapping = TextWrapping.Wrap,
                        MinHeight = 100,
                        MaxHeight = 180,
                        PlaceholderText = "通訳を開始すると、翻訳されたテキストが表示されます",
                        [AutomationProperties.NameProperty] = "翻訳テキスト",
                        [AutomationProperties.AutomationIdProperty] = "VoiceTranscript",
                    },
                    Hint("字幕翻訳は「メイン」タブから同時に使用できます。"),
                },
            },
        };

        // The guide sits in an Expander at the end of the scrolling list. The stretch settings
        // make its header and body span the full width like the cards above.
        var setupGuide = new Expander
        {
            Header = "ゲーム側の設定・導入手順",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            [AutomationProperties.AutomationIdProperty] = "VoiceSetupGuide",
            Content = new StackPanel
            {
                Spacing = 10,
                Margin = new Thickness(0, 10, 0, 0),
                Children =
                {
                    Hint("1. Wave Link 3 本体と Audio Driver を導入し、翻訳音声専用の仮想入力チャンネル（例: Aux 1）を用意します。このアプリの送信先に、その再生チャンネルを選択してください。"),
                    Hint("2. Wave Link の Chat Mix に翻訳専用チャンネルだけを含め、物理マイク・ゲーム音・ほかの音声を外します。ゲームのボイスチャット入力には Chat Mix (Elgato Virtual Audio) を選びます。"),
                    Hint("3. ゲーム送信用PTTを使う場合は、ゲーム側もPTTにして同じキーを割り当てます。使わない場合は、マイクの発話キーを離したあとに届く翻訳音声も送れるよう、ゲーム側を音声検出またはオープンマイクにしてください。"),
                    Hint("このアプリ → Wave Link の翻訳専用チャンネル → Chat Mix → ゲームの順に送ります。字幕翻訳は別経路で同時に使用できます。"),
                },
            },
        };

        // Row 0 is sized to the title and status card. Row 1 takes the remaining height and
        // scrolls vertically. Horizontal scrolling is disabled, so content is measured at the
        // available width and hints wrap instead of extending sideways.
        view.Content = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            Children =
            {
                new StackPanel
                {
                    [Grid.RowProperty] = 0,
                    Children =
                    {
                        new StackPanel
                        {
                            // The title block above the status card: a bold 20-size heading and a
                            // one-line hint.
                            Margin = new Thickness(0, 0, 0, 12),
                            Children =
                            {
                                new TextBlock
                                {
                                    Text = "ボイス通訳",
                                    FontSize = 20,
                                    FontWeight = FontWeight.Bold,
                                },
                                new TextBlock
                                {
                                    Classes = { "hint" },
                                    Margin = new Thickness(0, 4, 0, 0),
                                    Text = "マイク音声を翻訳し、ゲームのボイスチャットへ送信します",
                                },
                            },
                        },
                        statusCard,
                    },
                },
                new ScrollViewer
                {
                    [Grid.RowProperty] = 1,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    [AutomationProperties.AutomationIdProperty] = "VoiceSettingsScroll",
                    Content = new StackPanel
                    {
                        Margin = new Thickness(0, 0, 0, 16),
                        Children =
                        {
                            waveLinkCard,
                            connectionCard,
                            vadCard,
                            translationCard,
                            gamePttCard,
                            monitorCard,
                            gainCard,
                            setupGuide,
                        },
                    },
                },
            },
        };

        // The name scope is attached only after Content holds the whole tree. Complete then marks
        // it finished, so it accepts no further name registrations.
        NameScope.SetNameScope(view, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Kept in a factory so Populate only adds the result to Resources. Both meters later share
    /// this single instance.
    /// </summary>
    private static LevelMeterMaskWidthConverter CreateLevelMeterMaskWidthConverter()
    {
        return new LevelMeterMaskWidthConverter();
    }

    /// <summary>
    /// A horizontal gradient in relative units, running from the left edge to the right edge of
    /// whatever it fills, so it scales with the meter width. The first two stops share one colour,
    /// which gives a flat band over the left 65 percent before the changes at 0.8, 0.9 and the
    /// right edge. Because the mask covers from the right, a narrower mask uncovers more of the
    /// stops further right.
    /// </summary>
    private static LinearGradientBrush CreateLevelMeterBrush()
    {
        return new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0d, 0d, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1d, 0d, RelativeUnit.Relative),
            GradientStops =
            {
                new GradientStop { Offset = 0d, Color = Color.FromUInt32(0xFF2ECC40) },
                new GradientStop { Offset = 0.65d, Color = Color.FromUInt32(0xFF2ECC40) },
                new GradientStop { Offset = 0.8d, Color = Color.FromUInt32(0xFFFFDC00) },
                new GradientStop { Offset = 0.9d, Color = Color.FromUInt32(0xFFFF851B) },
                new GradientStop { Offset = 1d, Color = Color.FromUInt32(0xFFFF4136) }
            }
        };
    }

    /// <summary>
    /// Mode names are trimmed with an ellipsis, as device names are; the VAD and language labels
    /// below are left untrimmed.
    /// </summary>
    private static TextBlock CreateVoiceModeOptionText()
    {
        return CreateBoundText("Name", trimmed: true);
    }

    /// <summary>
    /// Used by all three device pickers (microphone, send target and monitor output), so a change
    /// here affects each of them.
    /// </summary>
    private static TextBlock CreateAudioDeviceText()
    {
        return CreateBoundText("Name", trimmed: true);
    }

    /// <summary>
    /// Threshold labels bind Name, like modes and devices, but without trimming, so a label is
    /// never cut short with an ellipsis.
    /// </summary>
    private static TextBlock CreateVadThresholdOptionText()
    {
        return CreateBoundText("Name", trimmed: false);
    }

    /// <summary>
    /// Shared by both the pre-roll and the hangover pickers, since they use the same option type.
    /// </summary>
    private static TextBlock CreateVadDurationOptionText()
    {
        return CreateBoundText("Name", trimmed: false);
    }

    /// <summary>
    /// Language options expose DisplayName rather than Name, which makes this the one template that
    /// binds a different path.
    /// </summary>
    private static TextBlock CreateOutputLanguageOptionText()
    {
        return CreateBoundText("DisplayName", trimmed: false);
    }

    /// <summary>
    /// Shared body of the item-template factories. The binding has no explicit source, so it
    /// resolves against the TextBlock's DataContext, which inside an item template is the item
    /// itself: a mode, device, threshold, duration or language option. Each call returns a new
    /// TextBlock, since a template needs one per realised item.
    /// </summary>
    private static TextBlock CreateBoundText(string path, bool trimmed)
    {
        var textBlock = new TextBlock();
        textBlock.Bind(TextBlock.TextProperty, new Binding(path));
        if (trimmed)
        {
            // CharacterEllipsis cuts the text at a character boundary and appends an ellipsis when
            // it overflows the available width; shorter text is shown unchanged.
            textBlock.TextTrimming = TextTrimming.CharacterEllipsis;
        }
        return textBlock;
    }
}
