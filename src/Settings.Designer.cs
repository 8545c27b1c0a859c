namespace LormeDor.Front.Branorex {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.14.0.0")]
    internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("00000000-0000-0000-0000-000000000000")]
        public string ApiKey {
            get {
                return ((string)(this["ApiKey"]));
            }
            set {
                this["ApiKey"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string OrgId {
            get {
                return ((string)(this["OrgId"]));
            }
            set {
                this["OrgId"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://crm-dev.primepass.ru")]
        public string WfrUri {
            get {
                return ((string)(this["WfrUri"]));
            }
            set {
                this["WfrUri"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("e8da3851-64c8-45c8-9fb4-9dd61cda1f63")]
        public string FixedDiscountTypeIdForNonBranorexGuest {
            get {
                return ((string)(this["FixedDiscountTypeIdForNonBranorexGuest"]));
            }
            set {
                this["FixedDiscountTypeIdForNonBranorexGuest"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Сеты")]
        public string ExcludedProductCategories {
            get {
                return ((string)(this["ExcludedProductCategories"]));
            }
            set {
                this["ExcludedProductCategories"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool PrintBillChequeFooter {
            get {
                return ((bool)(this["PrintBillChequeFooter"]));
            }
            set {
                this["PrintBillChequeFooter"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool BackupTransactionsResultCl {
            get {
                return ((bool)(this["BackupTransactionsResultCl"]));
            }
            set {
                this["BackupTransactionsResultCl"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("wss://localhost:8888")]
        public string WebSocketUrl {
            get {
                return ((string)(this["WebSocketUrl"]));
            }
            set {
                this["WebSocketUrl"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1337")]
        public int IikoWaiterWebServerPort {
            get {
                return ((int)(this["IikoWaiterWebServerPort"]));
            }
            set {
                this["IikoWaiterWebServerPort"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsd=\"http://www.w3." +
            "org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">\r\n  <s" +
            "tring>528041;5d183564-f919-4fb7-9149-2a44b18deca0</string>\r\n  <string>111222;5d1" +
            "83564-f919-4fb7-9149-2a44b18deca0</string>\r\n  <string>222333;5d183564-f919-4fb7" +
            "-9149-2a44b18deca0</string>\r\n  <string>333444;5d183564-f919-4fb7-9149-2a44b18dec" +
            "a0</string>\r\n</ArrayOfString>")]
        public global::System.Collections.Specialized.StringCollection BinsDiscount {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["BinsDiscount"]));
            }
            set {
                this["BinsDiscount"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool UseBonusLimit {
            get {
                return ((bool)(this["UseBonusLimit"]));
            }
            set {
                this["UseBonusLimit"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("00000000-0000-0000-0000-000000000000")]
        public global::System.Guid InternalPaymentId {
            get {
                return ((global::System.Guid)(this["InternalPaymentId"]));
            }
            set {
                this["InternalPaymentId"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("00000000-0000-0000-0000-000000000000")]
        public global::System.Guid ExternalPaymentId {
            get {
                return ((global::System.Guid)(this["ExternalPaymentId"]));
            }
            set {
                this["ExternalPaymentId"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool UseDualBonus {
            get {
                return ((bool)(this["UseDualBonus"]));
            }
            set {
                this["UseDualBonus"] = value;
            }
        }
    }
}
