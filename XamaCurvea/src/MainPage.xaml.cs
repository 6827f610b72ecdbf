/*
 * Connects the Xamarin.Forms controls to one Curvea.MainBrain instance, which is also the page's
 * binding context, so every button, list and tab event is passed on to a brain method. The list
 * handlers turn the chosen item into its index in the backing collection before calling the brain.
 * The main tab and brain.MainViewIndex mirror each other, each handler copying the value to the
 * other side. The brain is told to prepare for exit both when the page disappears and when
 * HandleForcedExit is called.
 */
using OxyPlot.Xamarin.Forms;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;

namespace XamaCurvea
{
    [DesignTimeVisible(false)]
    public partial class MainPage : ContentPage
    {
        private Curvea.MainBrain brain;

        List<earSelItem> earSelItems;
        /// <summary>
        /// Last sidebar tab already handled, so a repeated SelectedIndexChanged for the same tab
        /// does not end or start calibration again.
        /// </summary>
        int sidebarTabIndex = 0;

        public MainPage()
        {
            brain = new Curvea.MainBrain();

            // Set before InitializeComponent so XAML bindings resolve against the brain as soon as
            // they are created.
            BindingContext = brain;

            InitializeComponent();

            On<Xamarin.Forms.PlatformConfiguration.iOS>().SetUseSafeArea(true);

            earSelItems = new List<earSelItem>
            {
                new earSelItem { Text = "Left ear", Pictogram = ImageSource.FromResource("XamaCurvea.Images.left_ear.png") },
                new earSelItem { Text = "Right ear", Pictogram = ImageSource.FromResource("XamaCurvea.Images.right_ear.png") }
            };

            lvEarSelection.ItemsSource = earSelItems;
            // This happens before ItemSelected is subscribed below, so the initial left-ear choice
            // does not call SwitchEar.
            lvEarSelection.SelectedItem = earSelItems[0];



            // Requires Protocols to be non-empty; as with the ear list, ActivateProtocol is not
            // triggered because the handler is attached later.
            listProtocols.SelectedItem = brain.Protocols[0];

            btnStart.Clicked += BtnStart_Clicked;
            btnReport.Clicked += BtnReport_Clicked;

            btnCalibrate.Clicked += BtnCalibrate_Clicked;

            btnRFm.Clicked += BtnRFm_Clicked;
            btnRFp.Clicked += BtnRFp_Clicked;
            btnRLm.Clicked += BtnRLm_Clicked;
            btnRLp.Clicked += BtnRLp_Clicked;
            btnRPresent.Clicked += BtnRPresent_Clicked;
            btnClearReflexes.Clicked += BtnClearReflexes_Clicked;

            lvEarSelection.ItemSelected += LvEarSelection_ItemSelected;
            SidebarTab.SelectedIndexChanged += SidebarTab_SelectedIndexChanged;

            listProtocols.ItemSelected += ListProtocols_ItemSelected;

            MainTab.SelectedIndexChanged += MainTab_SelectedIndexChanged;

            // Paired with the MainTab handler above, this keeps the tab and MainViewIndex in step
            // whichever side changes first.
            brain.MainViewIndex.PropertyChanged += MainViewIndex_PropertyChanged;

            btnRFm.Source = ImageSource.FromResource("XamaCurvea.Images.freq_minus.png");
            btnRFp.Source = ImageSource.FromResource("XamaCurvea.Images.freq_plus.png");
            btnRLm.Source = ImageSource.FromResource("XamaCurvea.Images.vol_minus.png");
            btnRLp.Source = ImageSource.FromResource("XamaCurvea.Images.vol_plus.png");
            btnRPresent.Source = ImageSource.FromResource("XamaCurvea.Images.speaker.png");
            btnClearReflexes.Source = ImageSource.FromResource("XamaCurvea.Images.delete.png");
            btnReport.ImageSource = ImageSource.FromResource("XamaCurvea.Images.report.png");

            Disappearing += MainPage_Disappearing;

            // Both reflex plot models must exist and the first axis of each is shrunk to font size
            // 1, while other text uses size 8.
            brain.reflexPlotModels[0].DefaultFontSize = 8;
            brain.reflexPlotModels[1].DefaultFontSize = 8;
            brain.reflexPlotModels[0].Axes[0].FontSize = 1;
            brain.reflexPlotModels[1].Axes[0].FontSize = 1;

            VersionLabel.Text = Curvea.StorageHelper.GetSoftwareNameVersion(true);
            // On iOS only, the left plot's first size change while the reflex tab is shown
            // triggers a redraw.
            if (Device.RuntimePlatform == Device.iOS)
                plotReflexLeft.SizeChanged += ReflexPlot_SizeChanged;
        }
        

        private void BtnClearReflexes_Clicked(object sender, EventArgs e)
        {
            brain.ClearReflexes();
        }

        public void HandleForcedExit()
        {
            brain.PrepareExit();
        }

        private void ListProtocols_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            Curvea.ProtocolSettings selected = listProtocols.SelectedItem as Curvea.ProtocolSettings;
            // IndexOf yields -1 when the selection is null or not in the list, and that value is
            // passed to ActivateProtocol unchanged.
            int index = brain.Protocols.ToList().IndexOf(selected);
            brain.ActivateProtocol(index);
        }

        private void MainPage_Disappearing(object sender, EventArgs e)
        {
            brain.PrepareExit();
        }

        private void MainViewIndex_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            MainTab.SelectedTabIndex = brain.MainViewIndex.val;
        }

        private void MainTab_SelectedIndexChanged(object sender, EventArgs e)
        {
            brain.MainViewIndex.val = MainTab.SelectedTabIndex;
        }

        private void BtnRPresent_Clicked(object sender, EventArgs e)
        {
            brain.ReflexSingleIntensity();
        }

        private void BtnRLp_Clicked(object sender, EventArgs e)
        {
            brain.ReflexLevelIncrement();
        }

        private void BtnRLm_Clicked(object sender, EventArgs e)
        {
            brain.ReflexLevelDecrement();
        }

        private void BtnRFp_Clicked(object sender, EventArgs e)
        {
            brain.ReflexFreqIncrement();
        }

        private void BtnRFm_Clicked(object sender, EventArgs e)
        {
            brain.ReflexFreqDecrement();
        }

        private void LvEarSelection_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            earSelItem selected = lvEarSelection.SelectedItem as earSelItem;
            // Index 0 is the left ear and 1 the right, following the order earSelItems was built
            // in.
            int index = earSelItems.IndexOf(selected);
            brain.SwitchEar(index);
        }

        private void BtnCalibrate_Clicked(object sender, EventArgs e)
        {
            brain.Calibrate();
        }

        private void SidebarTab_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Only a real change of tab acts; index 0 ends calibration and any other index
            // prepares it.
            if (SidebarTab.SelectedTabIndex != sidebarTabIndex)
            {
                sidebarTabIndex = SidebarTab.SelectedTabIndex;
                if (sidebarTabIndex == 0)
                    brain.EndCalibrate();
                else
                    brain.PrepareCalibrate();
            }
        }

        private void BtnReport_Clicked(object sender, EventArgs e)
        {
            // The patient is built from the form fields at click time and assigned before Print so
            // the report uses it.
            Curvea.LocalDataStorage.CurveaPatient patient = new Curvea.LocalDataStorage.CurveaPatient
            {
                Firstname = tbFina.Text,
                Lastname = tbLana.Text,
                DateOfBirth = dob.Date
            };

            brain.currentPatient = patient;
            brain.SessionComment.val = tbComm.Text;
            brain.Print();
            // Session data is cleared only after printing, so the next session starts empty.
            brain.clearSessionData();
        }

        private void BtnStart_Clicked(object sender, EventArgs e)
        {
            brain.StartStopMeasurement();
        }

        public void restoreListViewSelections()
        {
            // Each handler is detached while its selection is reset, so the null-then-same
            // assignment does not call SwitchEar or ActivateProtocol. Setting null first forces
            // the control to apply the same item again.
            lvEarSelection.ItemSelected -= LvEarSelection_ItemSelected;
            object earItem = lvEarSelection.SelectedItem;
            lvEarSelection.SelectedItem = null;
            lvEarSelection.SelectedItem = earItem;
            lvEarSelection.ItemSelected += LvEarSelection_ItemSelected;

            listProtocols.ItemSelected -= ListProtocols_ItemSelected;
            object listProtocolItem = listProtocols.SelectedItem;
            listProtocols.SelectedItem = null;
            listProtocols.SelectedItem = listProtocolItem;
            listProtocols.ItemSelected += ListProtocols_ItemSelected;
        }

        private void ReflexPlot_SizeChanged(object sender, EventArgs e)
        {
            // Redraws only while main tab 1 is selected; after that the handler unsubscribes
            // itself, so the redraw runs once.
            if (MainTab.SelectedTabIndex == 1)
            {
                brain.reflexPlotModels[0].InvalidatePlot(false);
                brain.reflexPlotModels[1].InvalidatePlot(false);
                plotReflexLeft.SizeChanged -= ReflexPlot_SizeChanged;
            }
        }
    }
}
