using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Markup;
using InstallerUI.ViewModel;
using System.Windows.Controls;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace InstallerUI.View
{
  /// <summary>
  /// Interaction logic for MainWindow.xaml
  /// </summary>
  [Export("MainWindow", typeof(Window))]
  [PartCreationPolicy(CreationPolicy.NonShared)]
  public partial class MainWindow
  {
    private readonly MainWindowViewModel _viewModel;

    [ImportingConstructor]
    public MainWindow(MainWindowViewModel viewModel, Engine engine)
    {
      DataContext = viewModel;
      _viewModel = viewModel;

      this.Loaded += (sender, e) =>
      {
        // The splash screen stays up until the window has loaded.
        engine.CloseSplashScreen();
      };

      Closed += (sender, e) =>
      {
        // Closing the window ends the dispatcher loop so the UI thread can finish.
        Dispatcher.InvokeShutdown();
      };

      Closing += OnWindowClosing;

      InitializeComponent();

      // Runs after InitializeComponent so the view model gets a window with its named elements
      // created.
      viewModel.InitWindow(this);
    }

    public void OnWindowClosing(object sender, CancelEventArgs e)
    {
      // Skip the prompt while installing or once detection has moved past absent/present, so
      // closing then is never cancelled here.
      if ((_viewModel.Installing) || (_viewModel.State != InstallationState.DetectedAbsent && _viewModel.State != InstallationState.DetectedPresent))
      {
        return;
      }

      // If the user clicks the X button on the top right corner, window closing event
      // is thrown, so we need to execute this logic to properly close the dialog.
      if (MessageBox.Show("Are you sure you want to cancel?", Title, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No)
      {
        e.Cancel = true;
      }
    }
  }


  /// <summary>
  /// UserControlDone
  /// </summary>
  public partial class UserControlDone : UserControl
  {
    public UserControlDone()
    {
      InitializeComponent();
    }
  }
  
  /// <summary>
  /// UserControlInstallProgress
  /// </summary>
  public partial class UserControlInstallProgress : UserControl
  {
    public UserControlInstallProgress()
    {
      InitializeComponent();
    }
  }

  /// <summary>
  /// UserControlDowngrade
  /// </summary>
  public partial class UserControlDowngrade : UserControl
  {
    public UserControlDowngrade()
    {
      InitializeComponent();
    }
  }

  /// <summary>
  /// UserControlMainWindow
  /// </summary>
  public partial class UserControlMainWindow : UserControl
  {
    public UserControlMainWindow()
    {
      InitializeComponent();
      FillRichTextBox();
    }

    private void FillRichTextBox()
    {
      try
      {
        // Convert string to a readable format of the RichTextBox
        string rtfText = Properties.Resources.license;
        // The license text is turned into bytes with the system default code page so the RTF
        // loader can read it.
        var rtfBytes = System.Text.Encoding.Default.GetBytes(rtfText);
        var ms = new System.IO.MemoryStream(rtfBytes);
        // Any load error is shown to the user instead of failing the control's construction.
        RichTextBoxLicense.Selection.Load(ms, DataFormats.Rtf);
      }
      catch (Exception ex)
      {
        MessageBox.Show(ex.Message);
      }
    }
  }
}
