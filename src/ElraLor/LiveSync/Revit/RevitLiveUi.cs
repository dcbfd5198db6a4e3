/*
 * Provides the shared Revit user interface for LiveSync: modal Windows Forms message boxes for
 * start-up, version, driver and export problems, the exporter-options and spinner dialogs, and
 * helpers that give ribbon buttons icons and tooltips. Derived classes build the ribbon itself and
 * implement OnShutdown and Update, calling ButtonSetImage and ButtonSetToolTip on their own
 * buttons. Icon choice follows currentTheme, which is protected and never assigned in this class,
 * so a derived class must set it and re-apply images after a theme change. Question dialogs turn
 * the pressed button into a bool or a GpuValidationUserChoice for the caller.
 */
using System;
using System.Windows.Forms;
using ElraLor.LiveSync.PluginBase;
using ElraLor.LiveSync.Revit.Dialogs;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Windows.Win32;
using Windows.Win32.Graphics.Gdi;
using ElraLor.LiveSync.Revit.Properties;
using LiveSyncNET;
using ElraLor.Abstractions.Registry;
using RibbonContextualHelpType = Autodesk.Revit.UI.ContextualHelpType;

namespace ElraLor.LiveSync.Revit
{
    public abstract class RevitLiveUi : IRevitLiveUi, IDriverIssueDisplayHandler
    {
        private readonly IRegistryProvider registryProvider;
        protected readonly LorderoVersionInformation lorderoVersion;
        /// <summary>
        /// Supplies UrlPluginSupport, which ButtonSetToolTip attaches as contextual help to every
        /// item it handles.
        /// </summary>
        private readonly EndPoints endPoints;
        /// <summary>
        /// Its MainWindowHandle is what ShowSpinnerWindow passes to the spinner window.
        /// </summary>
        private readonly RevitMainWindow revitMainWindow;
        /// <summary>
        /// Passed, together with registryProvider, to whichever exporter dialog ShowOptionsExporter
        /// builds.
        /// </summary>
        private readonly OptionsConfiguration optionsConfiguration;
        /// <summary>
        /// Read by GetIconFor: UITheme.Dark selects the dark icon set, and any other value selects
        /// the light set.
        /// </summary>
        protected UITheme currentTheme;

        public RevitLiveUi(UIControlledApplication revitApp, IRegistryProvider registryProvider, LorderoVersionInformation lorderoVersion, EndPoints endPoints, RevitMainWindow revitMainWindow, OptionsConfiguration optionsConfiguration)
        {
            this.registryProvider = registryProvider;
            this.lorderoVersion = lorderoVersion;
            this.endPoints = endPoints;
            this.revitMainWindow = revitMainWindow;
            this.optionsConfiguration = optionsConfiguration;
        }


        public void ShowConnectionExist(string fileName)
        {
            MessageBox.Show($"Cannot start the LiveSync connection.\n\nFile \"{fileName}\" is being " +
                            $"used by another instance of Revit.\n\n" +
                            $"Save the file with a different name or stop other connections.", "Lordero LiveSync - File already open", MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }

        public void ShowSaveFirst()
        {
            MessageBox.Show("Please save your project before starting Lordero LiveSync.", "Lordero LiveSync - Save project first",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        public void ShowSelectView()
        {
            MessageBox.Show("Please select a 3D view before starting Lordero LiveSync.", "Lordero LiveSync - Select 3D view",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        public void ShowSelectViewExport()
        {
            MessageBox.Show("Please select a 3D view to export.", "Lordero LiveSync - Select 3D view",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        public void ShowHosts()
        {
            MessageBox.Show("LiveSync will not work on your computer.\n",
                "Lordero LiveSync - Host file hacked", MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }

        /// <summary>
        /// Returns true only when the user presses Yes; No or closing the box gives false.
        /// </summary>
        public bool ShowLorderoNeedNewerVersion()
        {
            var result = MessageBox.Show(
                "You need to have Lordero 2023.0 or newer to start LiveSync.\nAre you interested in learning more about the current version of Lordero?",
                "Lordero LiveSync - Newer Lordero version required", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            return result == DialogResult.Yes;
        }

        /// <summary>
        /// Returns true only for OK, so Cancel or closing the box both mean "do not start".
        /// </summary>
        public bool ShowLorderoStart()
        {
            var result = MessageBox.Show(
                "Lordero 2023.0 or newer is not running.\nWould you like to start Lordero now?",
                "Lordero LiveSync - Lordero is not running", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
            return result == DialogResult.OK;
        }

        public void ShowLorderoRestart()
        {
            MessageBox.Show("Lordero 2023.0 or newer is not running.\nPlease close your current version " +
                            "and start Lordero 2023.0 or newer.", "Lordero LiveSync - Lordero is not running",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        public void ShowAxogramStartFailed()
        {
            MessageBox.Show("Axogram was not started successfully", null, MessageBoxButtons.OK);
        }

        /// <summary>
        /// Yes maps to DontAskAgain and No to Decline; Cancel, or closing the box, falls through
        /// the discard arm to AcceptOnce.
        /// </summary>
        public GpuValidationUserChoice ShowDriverIssueDialog(IGpuValidationResult validation)
        {
            var title = validation.GetErrorTitle();
            var result = MessageBox.Show(validation.GenerateErrorText(), title, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            return result switch {
                DialogResult.Yes => GpuValidationUserChoice.DontAskAgain,
                DialogResult.No => GpuValidationUserChoice.Decline,
                _ => GpuValidationUserChoice.AcceptOnce,
            };
        }

        /// <summary>
        /// The message combines the document title with ex.Message, so the exception's stack trace
        /// is not shown.
        /// </summary>
        public void ShowInitialExportFailed(Document doc, Exception ex)
        {
            MessageBox.Show($"Error initializing document \"{doc.Title}\"{Environment.NewLine}Description: {ex.Message}", "Lordero LiveSync®",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// advanced selects DialogExporterEx and otherwise DialogExporter; both receive the same
        /// dependencies and arguments, and the caller gets whatever OptionsExporter the chosen
        /// dialog returns.
        /// </summary>
        public OptionsExporter ShowOptionsExporter(bool advanced, string fileName, string lastDir)
        {
            if (advanced)
            {
                var dlgExporter = new DialogExporterEx(registryProvider, optionsConfiguration);
                return dlgExporter.InitializeAndShow(fileName, lastDir);
            }
            else
            {
                var dlgExporter = new DialogExporter(registryProvider, optionsConfiguration);
                return dlgExporter.InitializeAndShow(fileName, lastDir);
            }
        }

        /// <summary>
        /// The Revit main window handle is converted to nuint for the spinner, which is shown
        /// before the caller receives it wrapped in SpinnerWindowImpl.
        /// </summary>
        public ISpinnerWindow ShowSpinnerWindow()
        {
            var spinner = new SpinnerWindow((nuint)revitMainWindow.MainWindowHandle);
            spinner.Show();
            return new SpinnerWindowImpl(spinner);
        }

        #region Ribbon Buttons Icons

        /// <summary>
        /// Names the logical ribbon icons; the GetIcon methods below map each one to bitmap
        /// resources, and None yields no large image.
        /// </summary>
        protected enum IconType
        {
            None, StopLiveSync, StopAxogram, PlayLiveSync, PlayLorderoView, PlayAxogram, Pause, 
            Settings, StatusActive, StatusPaused, StatusInactive, CameraSync, CameraIdle, 
            CameraStop, AboutLiveSync, AboutLorderoView, AboutAxogram, Export
        }

        /// <summary>
        /// Sets the large image and, when one exists, the small image; a null button is ignored,
        /// and a missing small icon leaves button.Image as it was.
        /// </summary>
        protected void ButtonSetImage(RibbonButton button, IconType iconType)
        {
            if (button == null) return;
            // Large image
            var bitmap = GetIconFor(iconType);
            if (bitmap != null)
            {
                // GetHbitmap creates a new GDI bitmap owned by the caller, so the finally block
                // deletes it even when the WPF conversion throws.
                var hBitmap = bitmap.GetHbitmap();
                try
                {
                    button.LargeImage = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, System.Windows.Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
                }
                finally
                {
                    PInvoke.DeleteObject(new HGDIOBJ(hBitmap));
                }

            }
            // Small image
            var smallBitmap = GetSmallIconFor(iconType);
            if (smallBitmap != null)
            {
                // Same conversion and handle cleanup as for the large image.
                var hSmallBitmap = smallBitmap.GetHbitmap();
                try
                {
                    button.Image = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(hSmallBitmap, IntPtr.Zero, System.Windows.Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
                }
                finally
                {
                    PInvoke.DeleteObject(new HGDIOBJ(hSmallBitmap));
                }
            }
        }

        /// <summary>
        /// Prefers a rich Autodesk.Windows tooltip with title, content and expanded content; if the
        /// underlying ribbon item can't be reached, only the title is set as the plain tooltip.
        /// Contextual help is set in both cases.
        /// </summary>
        protected void ButtonSetToolTip(RibbonItem item, string title, string content, string contentEx)
        {
            if (item == null) return;

            Autodesk.Windows.RibbonItem? ribbonItem = ConvertRibbonItem(item);

            if (ribbonItem != null)
            {
                Autodesk.Windows.RibbonToolTip toolTip = new Autodesk.Windows.RibbonToolTip();
                toolTip.Title = title;
                // An empty content or contentEx becomes null instead of an empty section; the same
                // applies to the next line.
                toolTip.Content = ((content == "") ? null : content);
                toolTip.ExpandedContent = ((contentEx == "") ? null : contentEx);
                ribbonItem.ToolTip = toolTip;
            }
            else
            {
                item.ToolTip = title;
            }

            // Runs whether or not the rich tooltip was applied, so every item passed in gets the
            // plugin support URL as its help.
            item.SetContextualHelp(new ContextualHelp(RibbonContextualHelpType.Url, endPoints.UrlPluginSupport));
        }

        /// <summary>
        /// Calls the non-public instance method getRibbonItem through reflection to reach the
        /// Autodesk.Windows item behind a Revit API RibbonItem. It returns null when the method
        /// isn't found, when its result is another type, or when the call throws.
        /// </summary>
        private static Autodesk.Windows.RibbonItem? ConvertRibbonItem(RibbonItem item)
        {
            try
            {
                var methodInfo = item.GetType().GetMethod("getRibbonItem",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                return methodInfo?.Invoke(item, null) as Autodesk.Windows.RibbonItem;
            }
            catch (Exception)
            {
                return null;
            }
        }


        protected static void AddSeparator(RibbonPanel panel)
        {
            panel.AddSeparator();
        }

        abstract public void OnShutdown(UIControlledApplication revitApp);
        abstract public void Update(DynamicRevitUiState state);
        #endregion

        /// <summary>
        /// Any theme other than Dark, including the enum's default, is treated as light mode.
        /// </summary>
        protected System.Drawing.Bitmap? GetIconFor(IconType iconType)
        {
            var isLightMode = currentTheme != UITheme.Dark;
            if (isLightMode)
            {
                return GetIconForLightMode(iconType);
            }
            return GetIconForDarkMode(iconType);
        }
        /// <summary>
        /// Only the About icons have small variants; AboutLorderoView and AboutAxogram share the
        /// same bitmap, and every other type returns null.
        /// </summary>
        private static System.Drawing.Bitmap? GetSmallIconFor(IconType iconType)
        {
            switch (iconType)
            {
                case IconType.AboutLiveSync:
                    return Resources.AboutLiveSync_Small;
                case IconType.AboutLorderoView:
                case IconType.AboutAxogram:
                    return Resources.AboutAxogram_Small;
                default:
                    return null;
            }
        }

        /// <summary>
        /// None gives null, and each declared icon has its own resource.
        /// </summary>
        private static System.Drawing.Bitmap? GetIconForLightMode(IconType iconType)
        {
            switch (iconType)
            {
                case IconType.None:
                    return null;
                case IconType.StopLiveSync:
                    return Resources.StopLiveSync;
                case IconType.StopAxogram:
                    return Resources.StopAxogram;
                case IconType.PlayLiveSync:
                    return Resources.PlayLiveSync;
                case IconType.PlayLorderoView:
                    return Resources.PlayLorderoView;
                case IconType.PlayAxogram:
                    return Resources.PlayAxogram;
                case IconType.Pause:
                    return Resources.Pause;
                case IconType.Settings:
                    return Resources.Settings;
                case IconType.StatusActive:
                    return Resources.StatusActive;
                case IconType.StatusPaused:
                    return Resources.StatusPaused;
                case IconType.StatusInactive:
                    return Resources.StatusInactive;
                case IconType.CameraSync:
                    return Resources.CameraSync;
                case IconType.CameraIdle:
                    return Resources.CameraIdle;
                case IconType.CameraStop:
                    return Resources.CameraStop;
                case IconType.AboutLiveSync:
                    return Resources.AboutLiveSync;
                case IconType.AboutLorderoView:
                    return Resources.AboutLorderoView;
                case IconType.AboutAxogram:
                    return Resources.AboutAxogram;
                case IconType.Export:
                    return Resources.Export;
                default:
                    // Reached only for values outside the declared enum, such as a cast
                    // (IconType)99.
                    throw new ArgumentOutOfRangeException(nameof(iconType), iconType, null);
            }
        }

        /// <summary>
        /// Only the play, stop, pause, settings, camera and export icons have dark variants. Status
        /// icons, About icons and None fall through to the light-mode lookup, so they look the same
        /// in both themes.
        /// </summary>
        private static System.Drawing.Bitmap? GetIconForDarkMode(IconType iconType)
        {
            switch(iconType)
            {
                case IconType.StopLiveSync:
                    return Resources.StopLiveSync_DarkMode;
                case IconType.StopAxogram:
                    return Resources.StopAxogram_DarkMode;
                case IconType.PlayLiveSync:
                    return Resources.PlayLiveSync_DarkMode;
                case IconType.PlayLorderoView:
                    return Resources.PlayLorderoView_DarkMode;
                case IconType.PlayAxogram:
                    return Resources.PlayAxogram_DarkMode;
                case IconType.Pause:
                    return Resources.Pause_DarkMode;
                case IconType.Settings:
                    return Resources.Settings_DarkMode;
                case IconType.CameraSync:
                    return Resources.CameraSync_DarkMode;
                case IconType.CameraIdle:
                    return Resources.CameraIdle_DarkMode;
                case IconType.CameraStop:
                    return Resources.CameraStop_DarkMode;
                case IconType.Export:
                    return Resources.Export_DarkMode;
                default:
                    return GetIconForLightMode(iconType);
            }
        }

    }
}
