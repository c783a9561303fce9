/*
 * A WPF window shows groups of symbol buttons and types the clicked symbol into whichever
 * application has keyboard focus. At construction it builds the symbol collections from fixed
 * strings and exposes them through itself as DataContext. Once the native window exists, it adds
 * extended styles so that clicking it does not take activation from the target application. A
 * click goes to PasteSymbol, which saves the user's clipboard text, places the symbol on the
 * clipboard and simulates Ctrl+V. It then queues a delayed restore that runs back on the UI
 * thread, with the Inputing flag and a pending-restore counter shared between clicks.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;

namespace special_symbols
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Extended-style bits to OR into the value read at index GWL_EXSTYLE (-20), which selects
        /// the extended style in GetWindowLongPtr and SetWindowLongPtr.
        /// </summary>
        private const int WS_EX_NOACTIVATE = 0x08000000;
        private const int WS_EX_TOOLWINDOW = 0x00000080;
        private const int WS_EX_TOPMOST = 0x00000008;
        private const int GWL_EXSTYLE = -20;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

        /// <summary>
        /// In the calls below, dwFlags 0 presses a key and 2 releases it; the scan code and extra
        /// info are passed as 0.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, int dwExtraInfo);

        /// <summary>
        /// Public properties set once in InitializeSymbols and read through bindings on this
        /// window; they raise no change notification, so they must be filled before DataContext is
        /// assigned.
        /// </summary>
        public ObservableCollection<string> SyllableSymbol { get; set; }
        public ObservableCollection<string> LatinSymbol { get; set; }
        public ObservableCollection<string> NumberSymbol { get; set; }
        /// <summary>
        /// Nested: one inner collection per row of the punctuation table, so the rows stay separate
        /// rather than being flattened like the other groups.
        /// </summary>
        public ObservableCollection<ObservableCollection<string>> PunctuationSymbol { get; set; }
        public ObservableCollection<string> DigitSymbol { get; set; }
        public ObservableCollection<string> OtherSymbol { get; set; }

        /// <summary>
        /// Static re-entry guard set for the duration of PasteSymbol; every exit path of that
        /// method resets it to false.
        /// </summary>
        private static bool Inputing { get; set; }

        // The user's text that the queued restores put back, and how many of them still wait. A
        // click while one waits keeps that text instead of reading the last symbol as its own.
        private string pendingOriginalClipboard = "";
        private int pendingRestores;

        /// <summary>
        /// Runs on SourceInitialized because the window handle does not exist before then. It ORs
        /// the new bits into the current extended style so the existing bits are kept.
        /// </summary>
        private void MainWindow_SourceInitialized(object sender, EventArgs e)
        {
            IntPtr handle = new WindowInteropHelper(this).Handle;
            IntPtr exStyle = GetWindowLongPtr(handle, GWL_EXSTYLE);
            exStyle = new IntPtr(exStyle.ToInt64() | WS_EX_NOACTIVATE | WS_EX_TOPMOST);
            SetWindowLongPtr(handle, GWL_EXSTYLE, exStyle);
        }
        public MainWindow()
        {
            // InitializeSymbols must run before DataContext = this; bindings read the collection
            // properties when the context is set and would not see later assignments.
            InitializeComponent();
            InitializeSymbols();
            SourceInitialized += MainWindow_SourceInitialized;
            DataContext = this;
        }

        private void InitializeSymbols()
        {
            // 音节符号
            string syllableSymbols = "αʊŋgʃʤfʒtʂyšẑəobmtjkhʂɚčĉiupldrʦlhʐöǰɔnxsʧwʣdʐeüžA";

            // 拉丁字母
            string[] latinSymbol = {
                "αβγδεζηθικλμνξοπρστυφχψω",
                "ΑΒΓΔΕΖΗΘΙΚΛΜΝΞΟΠΡΣΤΥΦΧΨΩ",
                "àáâãäåæçèéêëìíîïðñòóõôöøùúûüýþšÿœ",
                "ÀÁÂÃÄÅÆÇÈÉÊËÌÍÎÏÐÑÒÓÔÕÖØÙÚÛÜÝÞŠŸŒ"
            };

            // 数字符号
            string[] numberSymbol = {
                "①②③④⑤⑥⑦⑧⑨⑩⑪⑫⑬⑭⑮⑯⑰⑱⑲⑳",
                "⑴⑵⑶⑷⑸⑹⑺⑻⑼⑽⑾⑿⒀⒁⒂⒃⒄⒅⒆⒇",
                "ⅰⅱⅲⅳⅴⅵⅶⅷⅸⅹⅺⅻⅠⅡⅢⅣⅤⅥⅦⅧⅨⅩⅪⅫ",
                "❶❷❸❹❺❻❼❽❾❿⓫⓬⓭⓮⓯⓰⓱⓲⓳⓴"
            };

            // 标点符号
            string[] punctuationSymbol = {
                "᠂᠃⁈⁉᠁《》〈〉᠄·！＂＃＄％＆＇（）＊＋，－．／：；＜＝＞？＠［＼］｛｜｝～｟｠｢｣･￥",
                "᠐᠑᠒᠓᠔᠕᠖᠗᠘᠙",
                "᠀ ᠀\u180B ᠀\u180C ᠀\u180D ᠅ ᠈ ᠉ ︙ ᢀ ᢀ\u180B ᢁ ᢁ\u180B ᢃ ᢄ ᢅ ᢆ"
            };

            // 数学符号
            string[] digitSymbol = {
                "﹢﹣·/=﹤﹥≦≧≮≯≡＋－×÷＝＜＞≤≥≈≒≠﹢﹣±∶∵∴∷㏒㏑∑∏∅",
                "∝∽∈∩∧⊙⌒∥∟∣∂∆∞≌∉∪∨⊕⊿⊥∠∫∬∭%‰％º¹²³ⁿ℅∮∯∰₁₂₃½⅓⅔¼¾°℃℉〒",
                "㎎㎏㎛㎜㎝㎞′″¥￥$₮㎡㎥㏄㏎㏖㏕"
            };

            // 其他
            string otherSymbol = "△▽○◇□☆▷◁♤♡♢♧▲▼●◆■★▶◀♠♥♦♣♀♂☺☹◐◑☑☒√×✔✘∷※♩♪♫♬§◎¤۞℗®©♭♯♮‖¶卍卐〓℡™㏇@㈱№↖↑↗←→↙↓↘㊣";

            // 初始化集合
            SyllableSymbol = new ObservableCollection<string>(SplitSymbols(syllableSymbols));
            OtherSymbol = new ObservableCollection<string>(SplitSymbols(otherSymbol));
            // SelectMany concatenates the rows of each table into one flat list of
            // single-character strings.
            NumberSymbol = new ObservableCollection<string>(numberSymbol.SelectMany(s => SplitSymbols(s)));
            DigitSymbol = new ObservableCollection<string>(digitSymbol.SelectMany(s => SplitSymbols(s)));
            LatinSymbol = new ObservableCollection<string>(latinSymbol.SelectMany(s => SplitSymbols(s)));

            PunctuationSymbol = new ObservableCollection<ObservableCollection<string>>();
            foreach (var item in punctuationSymbol)
            {
                if (item.Contains(" "))
                {
                    PunctuationSymbol.Add(new ObservableCollection<string>(SplitSymbolsWithSpace(item)));
                }
                else
                {
                    PunctuationSymbol.Add(new ObservableCollection<string>(SplitSymbols(item)));
                }
            }
        }

        private IEnumerable<string> SplitSymbols(string symbols)
        {
            // Yields one string per UTF-16 char in order; an empty input yields nothing.
            foreach (char c in symbols)
            {
                yield return c.ToString();

            }
        }

        private IEnumerable<string> SplitSymbolsWithSpace(string symbols)
        {
            // RemoveEmptyEntries drops the empty pieces that consecutive or edge spaces would
            // otherwise produce.
            return symbols.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private void PasteSymbol(object sender, RoutedEventArgs e)
        {
            if (Inputing) return;
            if (sender is not Button clickedButton) return;

            // 存储原始剪贴板内容（用于还原）
            string originalClipboard = "";

            try
            {
                Inputing = true;
                // If Content is an empty string, the method resets the guard and returns before
                // touching the clipboard.
                string symbolToPaste = clickedButton.Content.ToString()!;
                if (string.IsNullOrEmpty(symbolToPaste))
                {
                    Inputing = false;
                    return;
                }

                // 尝试保存原始剪贴板内容
                bool originalContentCaptured = false;
                // Two attempts, 50 ms apart. While a restore is pending the clipboard still holds
                // the previous symbol, so the saved user text is reused instead. If both attempts
                // fail, originalClipboard stays empty and no restore is queued.
                for (int i = 0; i < 2; i++)
                {
                    try
                    {
                        originalClipboard = pendingRestores > 0 ? pendingOriginalClipboard : Clipboard.GetText();
                        originalContentCaptured = true;
                        break;
                    }
                    catch
                    {
                        Thread.Sleep(50); // 短暂等待后重试
                    }
                }

                // 临时设置新内容
                bool setSuccess = false;
                for (int i = 0; i < 3; i++)
                {
                    try
                    {
                        // Three attempts, 100 ms apart; the second argument asks that the data
                        // remain after this application exits.
                        Clipboard.SetDataObject(symbolToPaste, true);
                        setSuccess = true;
                        break;
                    }
                    catch
                    {
                        Thread.Sleep(100);
                    }
                }

                // On failure it returns before Ctrl+V and before any restore is queued.
                if (!setSuccess)
                {
                    Inputing = false;
                    MessageBox.Show("无法访问剪贴板");
                    return;
                }
                // 发送粘贴快捷键
                SendKeyCombination(Key.LeftCtrl, Key.V);
            }
            catch (Exception ex)
            {
                // After an exception, control still falls through to the restore step and to
                // resetting Inputing.
                MessageBox.Show($"错误: {ex.Message}");
            }

            // 在后台尝试还原原始内容（不影响用户操作）
            if (!string.IsNullOrEmpty(originalClipboard))
            {
                // The restore waits 200 ms on a pool thread so the target application can read the
                // symbol before the old text returns. It is marshalled through Dispatcher.Invoke
                // because WPF clipboard calls must run on the UI thread. Only the last of several
                // queued restores writes the text, so it does not overwrite a later symbol.
                pendingOriginalClipboard = originalClipboard;
                // Example: clicks on A then B within 200 ms raise the count to 2. The first
                // restore takes it to 1 and writes nothing; the second takes it to 0 and writes
                // the text that both clicks captured.
                pendingRestores++;
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        Thread.Sleep(200); // 给用户留出操作时间
                        Dispatcher.Invoke(() =>
                        {
                            // The decrement runs inside Dispatcher.Invoke on the UI thread, the
                            // same thread as the increment in PasteSymbol, so the two never
                            // interleave.
                            if (--pendingRestores == 0) Clipboard.SetText(originalClipboard);
                        });
                    }
                    catch
                    {
                        // 忽略还原失败的情况
                    }
                });
            }
            // Reached after success, after a caught exception, and whether or not a restore was
            // queued.
            Inputing = false;
        }
        /// <summary>
        /// All six category handlers forward unchanged to PasteSymbol, which reads the symbol from
        /// the sending button.
        /// </summary>
        private void SyllableSymbolButton_Click(object sender, RoutedEventArgs e)
        {
            PasteSymbol(sender, e);
        }

        private void LatinSymbolButton_Click(object sender, RoutedEventArgs e)
        {
            PasteSymbol(sender, e);
        }

        private void NumberSymbolButton_Click(object sender, RoutedEventArgs e)
        {
            PasteSymbol(sender, e);
        }

        private void PunctuationSymbolButton_Click(object sender, RoutedEventArgs e)
        {
            PasteSymbol(sender, e);
        }

        private void DigitSymbolButton_Click(object sender, RoutedEventArgs e)
        {
            PasteSymbol(sender, e);
        }

        private void OtherSymbolButton_Click(object sender, RoutedEventArgs e)
        {
            PasteSymbol(sender, e);
        }
        /// <summary>
        /// Converts WPF keys to Win32 virtual-key codes, presses the modifier then the key, and
        /// releases them in reverse order. Any exception is swallowed, so a failed paste gives no
        /// message.
        /// </summary>
        private void SendKeyCombination(Key modifier, Key key)
        {
            try
            {
                keybd_event((byte)KeyInterop.VirtualKeyFromKey(modifier), 0, 0, 0);
                keybd_event((byte)KeyInterop.VirtualKeyFromKey(key), 0, 0, 0);
                keybd_event((byte)KeyInterop.VirtualKeyFromKey(key), 0, 2, 0);
                keybd_event((byte)KeyInterop.VirtualKeyFromKey(modifier), 0, 2, 0);
            }
            catch
            {
                // 忽略按键模拟失败
            }
        }
    }
}
