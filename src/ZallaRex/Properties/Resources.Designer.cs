namespace ZallaRex.Properties {
    using System;
    
    
    /// <summary>
    ///   ローカライズされた文字列などを検索するための、厳密に型指定されたリソース クラスです。
    /// </summary>
    // このクラスは StronglyTypedResourceBuilder クラスが ResGen
    // または Visual Studio のようなツールを使用して自動生成されました。
    // メンバーを追加または削除するには、.ResX ファイルを編集して、/str オプションと共に
    // ResGen を実行し直すか、または VS プロジェクトをビルドし直します。
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        /// <summary>
        ///   このクラスで使用されるキャッシュされた ResourceManager インスタンスを返します。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("ZallaRex.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   このリソース クラスを使用して、すべての資源参照の現在のスレッドの CurrentUICulture
        ///   プロパティをオーバーライドします。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Mem へのポインタ (データ欄) を表示... と一致する型 System.String のローカライズされた文字列を検索します。
        /// </summary>
        public static string AppMem {
            get {
                return ResourceManager.GetString("AppMem", resourceCulture);
            }
        }
        
        /// <summary>
        ///   WELTETIX 表示用 (*.TPR,*.TMS,*.TMR,*.TRN)|*.TPR;*.TMS;*.TMR;*.TRN|TDT DATA F... と一致する型 System.String のローカライズされた文字列を検索します。
        /// </summary>
        public static string AppOfdFilter {
            get {
                return ResourceManager.GetString("AppOfdFilter", resourceCulture);
            }
        }
        
        /// <summary>
        ///   WELTETIX を開く と一致する型 System.String のローカライズされた文字列を検索します。
        /// </summary>
        public static string AppOfdTitle {
            get {
                return ResourceManager.GetString("AppOfdTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   WELTETIX 表示用 (*.TPR,*.TMS,*.TMS2,*.TMR,*.TRN)|*.TPR;*.TMS;*.TMS2;*.TMR;*.TRN|Free... と一致する型 System.String のローカライズされた文字列を検索します。
        /// </summary>
        public static string AppSfdFilter {
            get {
                return ResourceManager.GetString("AppSfdFilter", resourceCulture);
            }
        }
        
        /// <summary>
        ///   WELTETIX を別名で保存 と一致する型 System.String のローカライズされた文字列を検索します。
        /// </summary>
        public static string AppSfdTitle {
            get {
                return ResourceManager.GetString("AppSfdTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   WELTETIX (Trend EMES Data Viewer) と一致する型 System.String のローカライズされた文字列を検索します。
        /// </summary>
        public static string AppTitle {
            get {
                return ResourceManager.GetString("AppTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   日 と一致する型 System.String のローカライズされた文字列を検索します。
        /// </summary>
        public static string Day {
            get {
                return ResourceManager.GetString("Day", resourceCulture);
            }
        }
        
        /// <summary>
        ///   日 と一致する型 System.String のローカライズされた文字列を検索します。
        /// </summary>
        public static string Days {
            get {
                return ResourceManager.GetString("Days", resourceCulture);
            }
        }
        
        /// <summary>
        ///   FFT の表示開始位置が表示データ数の 1/8 以上少ないです。
        ///FFT 解析には 開始位置～終了位置  x 1/8 以上のデータ数が必要です。 と一致する型 System.String のローカライズされた文字列を検索します。
        /// </summary>
        public static string ErrFft {
            get {
                return ResourceManager.GetString("ErrFft", resourceCulture);
            }
        }
        
        /// <summary>
        ///   閉じる と一致する型 System.String のローカライズされた文字列を検索します。
        /// </summary>
        public static string MenuClose {
            get {
                return ResourceManager.GetString("MenuClose", resourceCulture);
            }
        }
        
        /// <summary>
        ///   カーソル と一致する型 System.String のローカライズされた文字列を検索します。
        /// </summary>
        public static string MenuCursor {
            get {
                return ResourceManager.GetString("MenuCursor", resourceCulture);
            }
        }
        
        /// <summary>
        ///   終了 と一致する型 System.String のローカライズされた文字列を検索します。
        /// </summary>
        public static string MenuExit {
            get {
                return ResourceManager.GetString("MenuExit", resourceCulture);
            }
        }
        
        /// <summary>
        ///   エクスポート と一致する型 System.String のローカライズされた文字列を検索します。
        /// </summary>
        public static string MenuExport {
            get {
                return ResourceManager.GetString("MenuExport", resourceCulture);
            }
        }
        
        /// <summary>
        ///   FFT と一致する型 System.String のローカライズされた文字列を検索します。
        /// </summary>
        public static string MenuFft {
            get {
                return ResourceManager.GetString("MenuFft", resourceCulture);
            }
        }
        
        /// <summary>
        ///   ファイル と一致する型 System.String のローカライズされた文字列を検索します。
        /// </summary>
        public static string MenuFile {
            get {
                return ResourceManager.GetString("MenuFile", resourceCulture);
            }
        }
        
        /// <summary>
        ///   ヘルプ と一致する型 System.String のローカライズされた文字列を検索します。
        /// </summary>
        public static string MenuHelp {
            get {
                return ResourceManager.GetString("MenuHelp", resourceCulture);
            }
        }
        
        /// <summary>
        ///   情報表示 と一致する型 System.String のローカライズされた文字列を検索します。
        /// </summary>
        public static string MenuInfo {
            get {
                return ResourceManager.GetString("MenuInfo", resourceCulture);
            }
        }
        
        /// <summary>
        ///   凡例表示 と一致する型 System.String のローカライズされた文字列を検索します。
        /// </summary>
        public static string MenuLegend {
            get {
                return ResourceManager.GetString("MenuLegend", resourceCulture);
            }
        }
        
        /// <summary>
        ///   開く と一致する型 System.String のローカライズされた文字列を検索します。
        /// </summary>
        public static string MenuOpen {
            get {
                return ResourceManager.GetString("MenuOpen", resourceCulture);
            }
        }
        
        /// <summary>
        ///   印刷 と一致する型 System.String のローカライズされた文字列を検索します。
        /// </summary>
        public static string MenuPrint {
            get {
                return ResourceManager.GetString("MenuPrint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   WELTETIX ヘルプ と一致する型 System.String のローカライズされた文字列を検索します。
        /// </summary>
        public static string MenuWeltetixHelp {
            get {
                return ResourceManager.GetString("MenuWeltetixHelp", resourceCulture);
            }
        }
        
        /// <summary>
        ///   WELTETIX 取扱説明書 と一致する型 System.String のローカライズされた文字列を検索します。
        /// </summary>
        public static string MenuWeltetixPdf {
            get {
                return ResourceManager.GetString("MenuWeltetixPdf", resourceCulture);
            }
        }
        
        /// <summary>
        ///   表示 と一致する型 System.String のローカライズされた文字列を検索します。
        /// </summary>
        public static string MenuView {
            get {
                return ResourceManager.GetString("MenuView", resourceCulture);
            }
        }
        
        /// <summary>
        ///   100 と一致する型 System.String のローカライズされた文字列を検索します。
        /// </summary>
        public static string minHeight {
            get {
                return ResourceManager.GetString("minHeight", resourceCulture);
            }
        }
        
        /// <summary>
        ///   100 と一致する型 System.String のローカライズされた文字列を検索します。
        /// </summary>
        public static string slotWidth {
            get {
                return ResourceManager.GetString("slotWidth", resourceCulture);
            }
        }
    }
}
