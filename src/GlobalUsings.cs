global using WpfMsgBox = System.Windows.MessageBox;
global using WpfMsgBoxBtn = System.Windows.MessageBoxButton;
global using WpfMsgBoxImg = System.Windows.MessageBoxImage;
global using WpfMsgBoxResult = System.Windows.MessageBoxResult;
global using ValidationResult = ClipboardPro.Services.ValidationResult;
