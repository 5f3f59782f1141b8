/*
 * Runs the game's only Android activity. It creates a MainLayout as the whole screen, forwards
 * lifecycle events to it, and turns the options menu and the modal dialogs into calls on it.
 * OnCreateDialog receives an id matching one of MainLayout's dialog constants and hands the
 * builder to a helper. That helper fills in the title, the text or a pick list from MainLayout.
 * Each list's click handler passes the tapped index straight back to a matching MainLayout method,
 * so the order of every item array is the contract with its receiver.
 */
using System;
using System.Linq;
using System.IO;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Webkit;
using Android.Views;
using Android.Content.PM;

namespace PanzerCampaigns 
    {
    /// <summary>
    /// With ConfigurationChanges set to Orientation and ScreenSize, rotating the device does not recreate the
    /// activity. The same MainLayout and game state stay alive across rotation.
    /// </summary>
    [Activity(Label = "MC: Mideast67", MainLauncher = true, Icon="@drawable/Icon", ConfigurationChanges=ConfigChanges.Orientation | ConfigChanges.ScreenSize)]
    internal class MainProgram: Activity
        {
        /// <summary>
        /// Menu item ids, passed to menu.Add and matched again in OnOptionsItemSelected and
        /// FindItem. Each must stay unique, or a tap would reach the wrong case.
        /// </summary>
        private const int XNextItem = 1;
        private const int XLoadItem = 2;
        private const int XCommandItem = 3;
        private const int XEngineerItem = 4;
        private const int XScheduledItem = 5;
        private const int XDeceptionItem = 6;
        private const int XVictoryItem = 7;
        private const int XLabelsItem = 8;
        private const int XSoundItem = 9;
        private const int XHighItem = 10;
        private const int XHelpItem = 11;
        private const int XAltFireItem = 12;
        /// <summary>
        /// The one MainLayout that owns the game. It is null until OnCreate runs, and every dialog
        /// helper, click handler and menu handler below reads from it or drives it.
        /// </summary>
        private MainLayout _view;
        /// <summary>
        /// Cancel listener for the briefing dialog. Android listener interfaces need a Java peer,
        /// hence the Java.Lang.Object base.
        /// </summary>
        private class CancelBriefing : Java.Lang.Object, IDialogInterfaceOnCancelListener
          {
          private MainLayout _main;
          public CancelBriefing(MainLayout main) { _main = main; }
          public void OnCancel(IDialogInterface dialog)
            {
            // Dismissing the briefing by cancel still advances the game exactly as accepting it
            // would.
            _main.OnBriefingOK();
            }
          }
        
        private void CreateBriefingDialog(AlertDialog.Builder builder)
            {
            builder.SetTitle("Scenario Briefing");
            // The briefing text is read from MainLayout at build time.
            builder.SetMessage(_view.Briefing());
            builder.SetOnCancelListener(new CancelBriefing(_view));
            }
            
        private void CreateAboutDialog(AlertDialog.Builder builder)
            {
            builder.SetTitle("About MC: Mideast '67");
            builder.SetMessage("Mideast '67, Android Version 1.01\n" +
                "Copyright (c) 2014, Example Games Studio\n"+
                "support@examplegames.example");
            }
            
        /// <summary>
        /// Builds the scenario picker. Its list shows the second line of each scenario asset, and
        /// it keeps the positions of ScenarioList so the tapped index can go straight to LoadFile.
        /// </summary>
        private void CreateFileLoadDialog(AlertDialog.Builder builder)
            {
            string[] files = _view.ScenarioList;
            int n = files.Count();
            string[] names = new string[n];
            for (int i = 0; i < n; ++i)
                {
                TextReader reader = _view.AssetsFileRead(files[i]);
                // An unreadable asset still gets an empty entry. Without it the display list would
                // shift, and a tap would load the wrong file.
                if (reader==null)
                    names[i]="";
                else
                    {
                    // Skips the first line, so the second line becomes the display name. For a
                    // file starting "header\nSinai Push\n…", the entry reads "Sinai Push".
                    reader.ReadLine();
                    names[i] = reader.ReadLine();
                    }
                }
            builder.SetTitle("New Scenario Selection");
            builder.SetIcon(Resource.Drawable.TB_New);
            builder.SetItems(names, FileLoadListClicked);
            }
            
        private void FileLoadListClicked(object sender, DialogClickEventArgs args)
            {
            int idx = args.Which;
            // The string LoadFile returns becomes the activity title.
            Title = _view.LoadFile(idx);
            }

        private void CreateEngineerDialog(AlertDialog.Builder builder)
            {
            // The position of each label is the operation code EngineerOp receives, from 0 for
            // "Bridge Operations" to 4 for "Abandon Bridge". Reordering these labels changes which
            // operation runs.
            string[] items = {"Bridge Operations", "Clear Mines or Rubble", "Lay Mines",
                "Damage Bridge or AT Ditch", "Abandon Bridge"};
            builder.SetTitle("Engineer Operations");
            builder.SetItems(items, EngineerListClicked);
            }

        private void EngineerListClicked(object sender, DialogClickEventArgs args)
            {
            int idx = args.Which;
            _view.EngineerOp(idx);
            }

        private void CreateCommandDialog(AlertDialog.Builder builder)
            {
            // UnitCommand receives the index in this array, from 0 for "Change Rail Mode" to 7 for
            // "Use WMD". New commands must be appended to match MainLayout, not inserted.
            string[] items = {"Change Rail Mode", "Damage Rail", "Damage Ferry",
                "Recon Spotting", "Go On Foot", "Toggle Patrolling", "Remove From Map",
                "Use WMD"};
            builder.SetTitle("Unit Commands");
            builder.SetItems(items, CommandListClicked);
            }

        private void CommandListClicked(object sender, DialogClickEventArgs args)
            {
            int idx = args.Which;
            _view.UnitCommand(idx);
            }
            
        private void CreateEndOfScenarioDialog(AlertDialog.Builder builder)
            {
            builder.SetTitle("End of Scenario");
            builder.SetIcon(Resource.Drawable.TB_NextTurn);
            // The OK handler does nothing. The button only closes the dialog.
            builder.SetPositiveButton("OK", (sender, args) => {});
            }
            
        private void CreateConfirmNextDialog(AlertDialog.Builder builder)
            {
            builder.SetTitle("Next Turn");
            builder.SetIcon(Resource.Drawable.TB_NextTurn);
            builder.SetMessage("OK to advance to next turn?");
            // Cancel just dismisses; only Confirm reaches OnNext to advance the turn.
            builder.SetNegativeButton("Cancel", (sender, args) => {});
            builder.SetPositiveButton("Confirm", (sender, args) => { _view.OnNext(); });
            }

        private void CreateDirectionDialog(AlertDialog.Builder builder)
            {
            builder.SetTitle("Direction Selection");
            // The list comes from ValidDirs, so the index passed to DirectionClicked is a position
            // in that list, not a fixed compass direction.
            builder.SetItems(_view.ValidDirs(), DirectionListClicked);
            }

        private void DirectionListClicked(object sender, DialogClickEventArgs args)
            {
            int idx = args.Which;
            _view.DirectionClicked(idx);
            }

        /// <summary>
        /// Shows all five fire modes in a fixed order. A mode is prefixed with "X " when AltFireOK
        /// reports it unavailable, so if AltFireOK(3) is false the fourth row reads "X Tactical
        /// Nukes".
        /// </summary>
        private void CreateAltFireDialog(AlertDialog.Builder builder)
            {
            builder.SetTitle("Alternate Fire Selection");
            string[] itemsOn = {"Normal Fire", "Persistent Chemicals", "Non-Persistent Chemicals",
                "Tactical Nukes", "Artillery Mines"};
            string[] itemsOff = {"X Normal Fire", "X Persistent Chemicals", "X Non-Persistent Chemicals",
                "X Tactical Nukes", "X Artillery Mines"};
            string[] items = new string[5];
            // The loop bound 5 must match the length of both label arrays and the range AltFireOK
            // accepts.
            for (int i=0; i<5; ++i) 
                items[i] = _view.AltFireOK(i) ? itemsOn[i] : itemsOff[i];
            builder.SetItems(items, AltFireListClicked);
            }

        private void AltFireListClicked(object sender, DialogClickEventArgs args)
            {
            int idx = args.Which;
            // The index goes to AltFireSel unchanged, "X" rows included, so MainLayout decides
            // what a choice of an unavailable mode does.
            _view.AltFireSel(idx);
            }

        private void CreateArtilleryDialog(AlertDialog.Builder builder)
            {
            builder.SetTitle("Artillery Unit Selection");
            builder.SetIcon(Resource.Drawable.TB_Artillery);
            string[] items = _view.ArtilleryUnits();
            // When MainLayout has no artillery list, the dialog shows only its title and icon, and
            // no row can call ArtillerySel.
            if (items != null)
                builder.SetItems(items, ArtilleryListClicked);
            }

        private void ArtilleryListClicked(object sender, DialogClickEventArgs args)
            {
            int idx = args.Which;
            _view.ArtillerySel(idx);
            }

        private void CreateAirMissionDialog(AlertDialog.Builder builder)
            {
            builder.SetTitle("Air Unit Selection");
            builder.SetIcon(Resource.Drawable.TB_Air);
            string[] items = _view.AirUnits();
            // A null air-unit list leaves a dialog with no selectable rows.
            if (items != null)
                builder.SetItems(items, AirListClicked);
            }

        private void AirListClicked(object sender, DialogClickEventArgs args)
            {
            int idx = args.Which;
            _view.AirSel(idx);
            }

        private void CreateArrivedDialog(AlertDialog.Builder builder)
            {
            builder.SetTitle("Arrival Selection");
            builder.SetIcon(Resource.Drawable.TB_Arrival);
            string[] items = _view.ArrivedUnits();
            // A null arrival list leaves a dialog with no selectable rows.
            if (items != null)
                builder.SetItems(items, ArrivedListClicked);
            }

        private void ArrivedListClicked(object sender, DialogClickEventArgs args)
            {
            int idx = args.Which;
            _view.ArrivedSel(idx);
            }
            
        /// <summary>
        /// Cancel listener for the strategy dialog. Backing out is treated as a choice of option 0.
        /// </summary>
        private class CancelStrategy : Java.Lang.Object, IDialogInterfaceOnCancelListener
            {
            private MainLayout _main;
            public CancelStrategy(MainLayout main) { _main = main; }
            public void OnCancel(IDialogInterface dialog)
                {
                _main.StrategySel(0);
                }
            }
            
        private void CreateStrategyDialog(AlertDialog.Builder builder)
            {
            builder.SetTitle("Strategy Selection");
            string[] items = _view.StrategyOps();
            // Even with no strategy list, the cancel listener below is still attached, so
            // dismissing the dialog still reports a selection of 0.
            if (items!=null)
                builder.SetItems(items, StrategyListClicked);
            builder.SetOnCancelListener(new CancelStrategy(_view));
            }
            
        private void StrategyListClicked(object sender, DialogClickEventArgs args)
            {
            int idx = args.Which;
            _view.StrategySel(idx);
            }

        private void CreateHelpDialog(AlertDialog.Builder builder)
            {
            // HelpSel receives these positions, 0 to 5, so "About" is index 5. The order must stay
            // in step with MainLayout.
            string[] items = {"Quick Reference", "Scenario Briefing", "Getting Started",
                "User Manual", "Parameter Data", "About"};
            builder.SetTitle("Available Help");
            builder.SetIcon(Resource.Drawable.TB_Help);
            builder.SetItems(items, HelpListClicked);
            }

        private void HelpListClicked(object sender, DialogClickEventArgs args)
            {
            int idx = args.Which;
            _view.HelpSel(idx);
            }

        private void CreateScheduledDialog(AlertDialog.Builder builder)
            {
            builder.SetTitle("Scheduled Units");
            string[] items = _view.ScheduledUnits();
            if (items != null)
                builder.SetItems(items, ScheduledListClicked);
            }

        private void ScheduledListClicked(object sender, DialogClickEventArgs args)
            {
            int idx = args.Which;
            _view.ScheduledSel(idx);
            }

        private void CreateDeceptionDialog(AlertDialog.Builder builder)
            {
            builder.SetTitle("Deception Unit Selection");
            string[] items = _view.DeceptionUnits();
            if (items != null)
                builder.SetItems(items, DeceptionListClicked);
            }

        private void DeceptionListClicked(object sender, DialogClickEventArgs args)
            {
            int idx = args.Which;
            _view.DeceptionSel(idx);
            }

        private void CreateVictoryDialog(AlertDialog.Builder builder)
            {
            builder.SetTitle("Victory Dialog");
            // The victory text is read from MainLayout when the dialog is built.
            builder.SetMessage(_view.Victory());
            }
        private void CreateQuickDialog(AlertDialog.Builder builder)
            {
            builder.SetTitle("Quick Reference");

            // Static gesture guide for the map, the info area and the toolbar. Nothing in it
            // depends on game state.
            string msg = ("Main Map:"
                    +"\n* Press, move, and swipe to scroll map."
                    +"\n* Pinch/spread to zoom map."
                    +"\n* Tap to select all units in a hex."
                    +"\n* Long press, move, release to move selected units."
                    +"\n* Long press and release in same hex to enter Fire Mode."
                    +"\n* Tap target hex in Fire Mode to fire."
                    +"\n* Double tap with long press, move, release to move by column." 

                    +"\n\nInfo Area:"
                    +"\n* Press, move, and swipe to scroll area."
                    +"\n* Pinch/spread to zoom area."
                    +"\n* Tap to toggle unit selection."
                    +"\n* Long press to see alternative information."

                    +"\n\nToolbar Area:"
                    +"\n* Tap select toolbar function."
                    +"\n* Long press and release to select optional toolbar function."
                    +"\n* Press and move to scroll left and right."
                    +"\n* Pinch/spread to zoom toolbar.");

            builder.SetMessage(msg);
            }

        private void CreateParameterDataDialog(AlertDialog.Builder builder)
            {
            builder.SetTitle("Parameter Data");
            // The parameter text is read from MainLayout at build time.
            builder.SetMessage(_view.ParameterMsg());
            }

        private void CreateReportDialog(AlertDialog.Builder builder)
            {
            // The title is prefixed with the current side, giving for example "<side> Command
            // Report".
            builder.SetTitle(_view.SideString+" Command Report");
            builder.SetMessage(_view.CommandReport);
            }

        protected override void OnCreate(Bundle bundle)
            {
            Console.WriteLine("OnCreate");
            base.OnCreate(bundle);
            // MainLayout takes the activity itself and becomes the entire content view, so the
            // game cannot be used before this step.
            _view = new MainLayout(this);
            SetContentView(_view);
            }

        protected override void OnDestroy()
            {
            Console.WriteLine("OnDestroy");
            // Guards against OnDestroy running without a MainLayout having been set. The view is
            // disposed before the base activity tears down.
            if (_view!=null)
                _view.Dispose();
            base.OnDestroy();
            }

        protected override void OnPause()
            {
            base.OnPause();
            // Base first, then the game pauses.
            _view.Pause();
            }

        protected override void OnResume()
            {
            base.OnResume();
            // Resume returns the string that becomes the activity title.
            Title = _view.Resume();
            }

        /// <summary>
        /// Builds every dialog from one AlertDialog.Builder, chosen by MainLayout's dialog id. Android calls
        /// this only the first time a given id is shown and then reuses the result. So any dialog
        /// whose text or items come from _view (briefing, report, unit lists, directions, alternate
        /// fire) keeps the content it had when first built, unless it is removed elsewhere. An id
        /// with no case still returns an empty dialog, not null.
        /// </summary>
        protected override Dialog OnCreateDialog(int idx)
            {
            // A single builder serves every dialog. Each helper below only adds the pieces that
            // its dialog needs.
            AlertDialog.Builder builder = new AlertDialog.Builder(this);
            switch (idx)
                {
                case MainLayout.XFileLoadDialog: CreateFileLoadDialog(builder); break;
                case MainLayout.XAboutDialog: CreateAboutDialog(builder); break;
                case MainLayout.XBriefingDialog: CreateBriefingDialog(builder); break;
                case MainLayout.XCommandDialog: CreateCommandDialog(builder); break;
                case MainLayout.XEngineerDialog: CreateEngineerDialog(builder); break;
                case MainLayout.XConfirmNextDialog: CreateConfirmNextDialog(builder); break;
                case MainLayout.XDirectionDialog: CreateDirectionDialog(builder); break;
                case MainLayout.XReportDialog: CreateReportDialog(builder); break;
                case MainLayout.XQuickDialog: CreateQuickDialog(builder); break;
                case MainLayout.XParameterDataDialog: CreateParameterDataDialog(builder); break;
                case MainLayout.XStartedDialog: CreateStartedDialog(builder); break;
                case MainLayout.XAirMissionDialog: CreateAirMissionDialog(builder); break;
                case MainLayout.XArtilleryDialog: CreateArtilleryDialog(builder); break;
                case MainLayout.XArrivedDialog: CreateArrivedDialog(builder); break;
                case MainLayout.XStrategyDialog: CreateStrategyDialog(builder); break;
                case MainLayout.XScheduledDialog: CreateScheduledDialog(builder); break;
                case MainLayout.XVictoryDialog: CreateVictoryDialog(builder); break;
                case MainLayout.XDeceptionDialog: CreateDeceptionDialog(builder); break;
                case MainLayout.XHelpDialog: CreateHelpDialog(builder); break;
                case MainLayout.XEndOfScenarioDialog: CreateEndOfScenarioDialog(builder); break;
                case MainLayout.XAltFireDialog: CreateAltFireDialog(builder); break;
                }
            return builder.Create();
            }

        /// <summary>
        /// Shows the bundled started.html page inside a WebView. If creating or loading the WebView
        /// throws, the dialog is still built with its title set and no body.
        /// </summary>
        private void CreateStartedDialog(AlertDialog.Builder builder)
            {
            try
                {
                builder.SetTitle("Getting Started");
                WebView webView = new WebView(this);
                webView.LoadUrl("file:///android_asset/Hlp/started.html");
                builder.SetView(webView);
                }
            catch
                {
                }
            }

        /// <summary>
        /// Builds the menu once with every item. Each of the four toggle items gets its opening
        /// title from the current MainLayout state, the title naming the action a tap would take,
        /// such as "labels off" while labels are shown.
        /// </summary>
        public override bool OnCreateOptionsMenu(IMenu menu)
            {
            base.OnCreateOptionsMenu(menu);
            menu.Add(0, XNextItem,      0, Resource.String.next_item);
            menu.Add(0, XLoadItem,      0, Resource.String.load_item);
            menu.Add(0, XCommandItem,   0, Resource.String.command_item);
            menu.Add(0, XEngineerItem,  0, Resource.String.engineer_item);
            menu.Add(0, XScheduledItem, 0, Resource.String.scheduled_item);
            menu.Add(0, XDeceptionItem, 0, Resource.String.deception_item);
            menu.Add(0, XVictoryItem,   0, Resource.String.victory_item);
            menu.Add(0, XAltFireItem,   0, _view.AltFire ? 
                Resource.String.noaltfire_item : Resource.String.altfire_item );
            menu.Add(0, XLabelsItem,    0, _view.Labels ? 
                Resource.String.labelsoff_item : Resource.String.labelson_item );
            menu.Add(0, XSoundItem,     0, _view.SoundOn() ? 
                Resource.String.soundoff_item : Resource.String.soundon_item );
            menu.Add(0, XHighItem,      0, _view.AltHighlight() ?
                Resource.String.highon_item : Resource.String.highoff_item );
            menu.Add(0, XHelpItem,      0, Resource.String.help_item);
            // Returning true makes the menu display.
            return true;
            }

        /// <summary>
        /// The menu from OnCreateOptionsMenu is reused, so this runs before each display and
        /// rewrites the four toggle titles from the current MainLayout state. FindItem relies on
        /// the ids added there.
        /// </summary>
        public override bool OnPrepareOptionsMenu(IMenu menu)
            {
            base.OnPrepareOptionsMenu(menu);
            IMenuItem item0 = menu.FindItem(XAltFireItem);
            item0.SetTitle(_view.AltFire ? 
                Resource.String.noaltfire_item : Resource.String.altfire_item );
            IMenuItem item1 = menu.FindItem(XLabelsItem);
            item1.SetTitle(_view.Labels ? 
                Resource.String.labelsoff_item : Resource.String.labelson_item );
            IMenuItem item2 = menu.FindItem(XSoundItem);
            item2.SetTitle(_view.SoundOn() ? 
                Resource.String.soundoff_item : Resource.String.soundon_item );
            IMenuItem item3 = menu.FindItem(XHighItem);
            item3.SetTitle(_view.AltHighlight() ?
                Resource.String.highoff_item : Resource.String.highon_item );
            return true;
            }

        public override bool OnOptionsItemSelected(IMenuItem item)
            {
            // The base call's result is not used. This method's own return value tells Android
            // whether the tap was handled.
            base.OnOptionsItemSelected(item);
            switch (item.ItemId)
                {
                // "Next" opens the confirmation dialog through MainLayout. The turn only advances
                // once Confirm is pressed.
                case XNextItem: _view.OnConfirmNext(); return true;
                case XLoadItem: _view.OnLoad(); return true;
                case XCommandItem: _view.OnCommand(); return true;
                case XEngineerItem: _view.OnEngineer(); return true;
                case XScheduledItem: _view.OnScheduled(); return true;
                case XDeceptionItem: _view.OnDeception(); return true;
                case XVictoryItem: _view.OnVictory(); return true;
                case XLabelsItem: _view.Labels = !(_view.Labels); break;
                case XSoundItem: _view.ToggleSound(); return true;
                case XHighItem: _view.ToggleHighlight(); return true;
                case XHelpItem: _view.OnHelp(); return true;
                // Flips the alternate-fire flag. The new menu title is picked up the next time
                // OnPrepareOptionsMenu runs.
                case XAltFireItem: _view.AltFire = !(_view.AltFire); return true;
                }
            // Ids that match no case return false, leaving the event to other handlers.
            return false;
            }
        }
    }
