/*
 * Replaces the fields of a named preset, or of the selected one when no name is given, with the
 * current rule field values. It sets sync_fields to false and pauses before the copy. A missing
 * preset or any error gives false, and a read-only preset gives true untouched.
 */
using Avalonia.Controls;
using System;
using System.Threading.Tasks;
using Tabula.PMCore;

namespace Tabula.PWGClient
{
    public partial class GameSettings : UserControl
    { 
        async Task<bool> Apply(string preset_name=null)
        {
            try
            {
                var r = MainWindowUI.Instance.RulesSettingsEntity;
                if(preset_name==null)
                    preset_name=r.SelectedPreset;
                if(preset_name==null)
                    return false;

                r.sync_fields = false;
                await Task.Delay(200);

                var p=r.GetPresetView(preset_name);
                if(p==null)
                    return false;

                if(p.is_readonly)
                    return true;

                // Clearing first leaves the preset holding only the fields added below.
                await p.fields_ClearAsync(5000);

                bool all_added = true;
                foreach (dynamic f in r.fields)
                {
                    try
                    {
                        await( p.fields_AddAsync(f.Model.name,f.Model.GetValue()) );
                    }
                    catch
                    {
                        // One failing field doesn't stop the loop; the others are still added, but
                        // the result becomes false.
                        all_added = false;
                    }
                }   
                return all_added;
            }
            catch
            {
                return false;
            }
        }
    }
}
