/*
 * Shows the running module's HTML guide and manages rule presets on the shared RulesSettingsEntity
 * held by MainWindowUI.Instance. Loading the page raises change notifications for the general and
 * visual settings, turns field syncing off and fills the guide panel. Switching presets first
 * writes the current fields into the preset being left, then copies the newly selected preset's
 * stored fields into the rules entity. The save, load and copy paths all clear sync_fields and
 * wait before touching presets. Applying saves first, then turns syncing on only while each
 * field's value is reassigned, and then turns it off again.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using System;
using System.Threading.Tasks;
using Tabula.PMCore;
using Tabula.SharedObjectMap;
using System.Linq;
using System.Collections.Generic;
using TheArtOfDev.HtmlRenderer.Core.Handlers;

namespace Tabula.PWGClient {
    public partial class GameSettings : UserControl {

        bool is_page_shown = false;

        public GameSettings() {
            this.InitializeComponent(true);
        }

        protected override void OnLoaded(RoutedEventArgs e) {
            try {
                MainWindowUI.Instance.RaisePropertyChanged(nameof(MainWindowUI.GeneralSettingsEntity));
                MainWindowUI.Instance.RaisePropertyChanged(nameof(MainWindowUI.VisualSettingsEntity));
                // Field syncing stays off while this page is shown; in this file only
                // SaveAndApplyPreset turns it on, and only briefly.
                MainWindowUI.Instance.RulesSettingsEntity.sync_fields = false;
                is_page_shown = true;
                // LoadGameInfo contains no await, so it runs to completion here, before
                // base.OnLoaded, even though its task is not awaited.
                this.LoadGameInfo();
            }
            catch (Exception ex) {
                Tabula.PWG.SARGAME.SARGAME.App.logException("GameSettings.onLoaded()", ex);
            }

            base.OnLoaded(e);
        }

        protected override void OnUnloaded(RoutedEventArgs e) {
            is_page_shown = false;
            base.OnUnloaded(e);
        }


        async Task LoadGameInfo() {
            // This is set outside the try below, so an exception here reaches the catch in
            // OnLoaded rather than the error text.
            TabulaExtensions.BaseUri = MainWindowUI.Instance.RunningModule.GuideFolderPath;
            try {
                string html = FileSystem.ReadAllText(MainWindowUI.Instance.RunningModule.GuideHtmlPath);
                // Assigning an empty string first means the next assignment differs from the
                // previous value even when the same guide is loaded again.
                html_panel.Text = "";
                html_panel.Text = html;

            }
            catch {
                html_panel.Text = "<b>Error downloading Game Info</b>";
            }

            // If the panel still reports no HTML, measure and visual are invalidated to request a
            // new layout and redraw.
            if(string.IsNullOrWhiteSpace(html_panel.GetHtml())) {
                html_panel.InvalidateMeasure();
                html_panel.InvalidateVisual();
            }
        }


        async void preset_selectionchanged(object sender, SelectionChangedEventArgs args) {
            EntityView rules = MainWindowUI.Instance.RulesSettingsEntity;
            // RemovedItems holds the old choice and AddedItems the new one, and either may be
            // empty. On a first selection only AddedItems has an entry, so only LoadPreset runs.
            string prev_preset = (string)(args.RemovedItems.Count > 0 ? args.RemovedItems[0] : null); 
            string current_preset = (string)(args.AddedItems.Count > 0 ? args.AddedItems[0] : null);
            if (prev_preset != null) {
                // Saving before loading keeps edits made under the old preset, which the following
                // load would otherwise overwrite.
                await SavePreset(prev_preset);
            }

            if(current_preset != null) {
                await LoadPreset(current_preset);
            }

            
        }

        void bt_preset_copy_popup_Click(object sender, RoutedEventArgs args) {
            EntityView rules = MainWindowUI.Instance.RulesSettingsEntity;
            // The overwrite target defaults to the first custom preset; with none it is null, and
            // CopyPreset then returns false.
            rules.CustomPresetToOverwrite = rules.CustomPresets.FirstOrDefault();
            preset_copy_popup.IsOpen = true;
        }

        async void bt_preset_copy_Click(object sender, RoutedEventArgs args) {
            EntityView rules = MainWindowUI.Instance.RulesSettingsEntity;
            // Selection moves to the destination only when the copy returns true, which includes
            // the case where the destination is read-only and nothing was copied.
            if (await this.CopyPreset(rules.SelectedPreset, rules.CustomPresetToOverwrite))
                rules.SelectedPreset = rules.CustomPresetToOverwrite;
            preset_copy_popup.IsOpen = false;
        }

        async void bt_preset_cancel_Click(object sender, RoutedEventArgs args) {
            preset_copy_popup.IsOpen = false;
        }

        /// <summary>
        /// A null name falls back to the selected preset. The method returns false when there is no
        /// name, no preset view or any exception; otherwise it writes every stored field into the
        /// rules entity.
        /// </summary>
        async Task<bool> LoadPreset(string preset_name = null) {
            try {
                EntityView rules = MainWindowUI.Instance.RulesSettingsEntity;
                if (preset_name == null) {
                    preset_name = rules.SelectedPreset;
                }

                if (preset_name == null) {
                    return false;
                }

                rules.sync_fields = false;
                await Task.Delay(200);//wait for previous GameSettings_Changed() events timeout
                PresetView preset_view = rules.GetPresetView(preset_name);
                if (preset_view == null) {
                    return false;
                }
                foreach (var kvp in preset_view.Model.fields) {
                    string field_name = kvp.Key;
                    object field_value = kvp.Value;
                    rules.SetFieldValue(field_name, field_value);
                }
                // The refresh runs once, after every value is written, rather than once per field.
                rules.RefreshAllFields();

            }
            catch {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Replaces the preset's fields with the rules entity's current fields. A read-only preset
        /// is left as is and counts as success. A failed add does not stop the loop but makes the
        /// result false.
        /// </summary>
        async Task<bool> SavePreset(string preset_name=null) {
            bool all_added = true;
            try {
                EntityView rules = MainWindowUI.Instance.RulesSettingsEntity;
                if (preset_name == null) {
                    preset_name = rules.SelectedPreset;
                }

                if (preset_name == null) {
                    return false;
                }

                rules.sync_fields = false;
                await Task.Delay(200);//wait for previous GameSettings_Changed() events timeout
                PresetView preset_view = rules.GetPresetView(preset_name);
                if (preset_view == null) {
                    return false;
                }
                if (preset_view.is_readonly) {
                    return true;
                }

                // Clearing first makes the preset hold exactly the current fields, so keys the
                // entity no longer has are dropped.
                await preset_view.fields_ClearAsync(5000);
                foreach (FieldView fv in rules.fields) {
                    try {
                        await preset_view.fields_AddAsync(fv.__Name, fv.value, 5000);
                    }
                    catch { all_added = false; }
                }
            }
            catch {
                return false;
            }

            return all_added;
        }

        /// <summary>
        /// Overwrites copy_to with copy_from's stored fields, using the same rules as SavePreset
        /// for read-only presets and failed adds.
        /// </summary>
        async Task<bool> CopyPreset(string copy_from, string copy_to) {
            bool all_added = true;
            try {

                EntityView rules = MainWindowUI.Instance.RulesSettingsEntity;
                if (copy_from == null || copy_to == null) {
                    return false;
                }

                rules.sync_fields = false;
                await Task.Delay(200);//wait for previous GameSettings_Changed() events timeout
                PresetView copy_from_view = rules.GetPresetView(copy_from);
                PresetView copy_to_view = rules.GetPresetView(copy_to);
                if (copy_from_view == null || copy_to_view == null) {
                    return false;
                }
                if (copy_to_view.is_readonly) {
                    return true;
                }

                await copy_to_view.fields_ClearAsync(5000);
                foreach (KeyValuePair<string, Preset_fieldsView> kvp in copy_from_view.fields) {
                    try {
                        string key = kvp.Key;
                        object val = kvp.Value.__Value;
                        await copy_to_view.fields_AddAsync(key, val, 5000);
                    }
                    catch { all_added = false; }
                }


            }
            catch {
                return false;
            }

            return all_added;
        }

        async Task<bool> SaveAndApplyPreset(string preset_name = null) {
            try {

                EntityView rules = MainWindowUI.Instance.RulesSettingsEntity;
                if (preset_name == null) {
                    preset_name = rules.SelectedPreset;
                }

                if (preset_name == null) {
                    return false;
                }

                if (!await SavePreset(preset_name)) {
                    return false;
                }

                // The rules entity's preset is set only after the save succeeds.
                rules.preset = preset_name;
                rules.sync_fields = true;
                await Task.Delay(200);//wait for previous GameSettings_Changed() events timeout
                // The fields are typed dynamic so each can reassign value from its Model while
                // syncing is on; a field that fails is skipped silently.
                foreach (dynamic fv in rules.fields) {
                    try {
                        fv.value = fv.Model.value;
                    }
                    catch { }
                }
                rules.sync_fields = false;

            }
            catch {
                return false;
            }

            return true;
        }

        async void bt_preset_apply_Click(object sender, RoutedEventArgs args) {
            // The returned success flag is discarded.
            await SaveAndApplyPreset();
        }

        async void bt_entity_field_button(object sender, RoutedEventArgs args) {
            ButtonFieldView button = ((sender as Control)?.DataContext) as ButtonFieldView;
            // The sending control's DataContext is expected to be a ButtonFieldView. An empty
            // action falls back to the name: with action "" and name "reset", the method "reset"
            // is called on the parent entity.
            await ((EntityView)button.__Parent).CallMethod(string.IsNullOrEmpty(button.action) ? button.name : button.action);
        }

    }
}
