using System;
using Microsoft.Win32;
using System.Collections.Generic;

namespace WMPEffects.Interop
{
    #region InstalledEffect

    /// <summary>
    /// Holds the data from the registry about each effect (display name, description, CLSID)
    /// </summary>
    public class InstalledEffect
    {
        private string _name;
        private string _description;
        private string _clsId;

        internal InstalledEffect(string name, string description, string clsId)
        {
            _name = name;
            _description = description;
            _clsId = clsId;
        }

        internal static InstalledEffect[] GetInstalledEffectsFromRegistry()
        {
            RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\MediaPlayer\Objects\Effects");
            // With no Effects key on the machine the result is an empty array, never null.
            if (registryKey == null)
                return new InstalledEffect[0];
            string[] readEffectSubkeys = registryKey.GetSubKeyNames();
            // The name, description and clsId variables are declared outside the loop but every
            // one is reassigned on each pass, so no value carries over between sub-keys.
            var effects = new List<InstalledEffect>();
            string name = null;
            string description = null;
            string clsId = null;

            // Read the sub-keys
            for (int i = 0; i < readEffectSubkeys.Length; i++)
            {
                RegistryKey effectKey = registryKey.OpenSubKey(readEffectSubkeys[i]);
                // A sub-key that cannot be opened or has no Properties key is skipped; the opened
                // key is closed before moving on.
                if (effectKey == null)
                    continue;
                RegistryKey propertiesKey = effectKey.OpenSubKey("Properties");
                if (propertiesKey == null)
                {
                    effectKey.Close();
                    continue;
                }

                // classid may be missing, leaving clsId null; such an entry is still added, with a
                // null ClsId.
                clsId = (string)propertiesKey.GetValue("classid");
                name = (string)propertiesKey.GetValue("name");
                description = (string)propertiesKey.GetValue("description");
                if (name == null || name.StartsWith("res://"))
                    name = readEffectSubkeys[i];   // Fallback, but sometimes there isn't any name
                if (description == null || description.StartsWith("res://"))
                    description = readEffectSubkeys[i];   // Fallback, but sometimes there isn't any description

                propertiesKey.Close();
                effectKey.Close();

                // There are two weird "Gforce" ones which don't properly support rendering
                // ... so ditch them in this project altogether.
                if (clsId != "{48501FF0-F6A9-11D2-9435-00A0C92A2F2D}" && clsId != "{8D2A317B-D98B-4efa-89D6-E49F0ACF98A1}")
                    effects.Add(new InstalledEffect(name, description, clsId));
            }
            registryKey.Close();
            // The order follows GetSubKeyNames, with the excluded entries removed.
            return effects.ToArray();
        }

        public override string ToString()
        {
            // Lets an InstalledEffect be shown directly in list controls by its name.
            return _name;
        }

        public string Name
        {
            get { return _name; }
        }

        public string Description
        {
            get { return _description; }
        }

        public string ClsId
        {
            get { return _clsId; }
        }
    }

    #endregion

    /// <summary>
    /// Holds the name for each effect's preset
    /// </summary>
    public class Preset
    {
        internal string _name;
        internal int _number;

        /// <summary>
        /// _number keeps the preset's index for the effect, while only the name is made public.
        /// </summary>
        internal Preset(string name, int number)
        {
            _name = name;
            _number = number;
        }

        public string Name
        {
            get { return _name; }
        }
    }

    #region WMPEffect

    /// <summary>
    /// Main class which you initialise with a CLSID to load the effect
    /// </summary>
    public partial class WMPEffect
    {
        #region Variables

        internal static InstalledEffect[] _installedEffects;
        internal static WMPEffect _instance;

        // The COM interface IWMPEffects2
        // The 'interface' supports both IWMPEffect and IWMPEffect2 generally, hence why we check explicitly whether IWMPEffects2 is supported (can cast to IWMPEffects2)
        internal unsafe IWMPEffects2* _pWMPEffects = null;
        /// <summary>
        /// Native pointers owned by this instance; they stay null until the effect is selected.
        /// </summary>
        internal unsafe tagTimedLevel* _pTimedLevel = null;
        internal unsafe tagRECT* _pRectangle = null;

        internal Preset[] _presets;

        /// <summary>
        /// Is the effect a IWMPEffect2 effect?
        /// </summary>
        internal bool _isIWMPEffect2 = false;
        /// <summary>
        /// Set during selection; false until then.
        /// </summary>
        internal bool _isWindowLess = false;

        #endregion

        /// <summary>
        /// The installed instance of the effect
        /// </summary>
        internal static WMPEffect Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// These are all the installed effects in the registry
        /// </summary>
        public static InstalledEffect[] InstalledEffects
        {
            get
            {
                // The registry is read only on first access and the array is cached for the
                // process; effects installed later are not seen, and an empty result is cached
                // too.
                if (_installedEffects == null) _installedEffects = InstalledEffect.GetInstalledEffectsFromRegistry();
                return _installedEffects;
            }
        }

        /// <summary>
        /// Use this method to select an effect from the installed effects list.
        /// Or, you may alternatively simply use SelectEffect(string effectClsId, nint sysHandle) directly, which will do the same thing.
        /// </summary>
        public static WMPEffect SelectEffect(InstalledEffect installedEffect, nint sysHandle)
        {
            // installedEffect must not be null; its ClsId is passed on unchanged.
            return SelectEffect(installedEffect.ClsId, sysHandle);
        }

        /// <summary>
        /// You may use either SelectEffect with this version to select a WMP effect by CLSID
        /// Or, SelectEffect(InstalledEffect installedEffect, nint sysHandle) as an alternative.
        /// </summary>
        /// <param name="effectClsId">The CLSID of the COM Media Effect as declared in its registry entry</param>
        /// <returns>Null if fails, otherwise an instance of the chosen effect</returns>
        public static WMPEffect SelectEffect(string effectClsId, nint sysHandle)
        {
            _instance = new WMPEffect();
            // _instance is replaced before the selection is attempted, so after a failed call
            // Instance still refers to the new, unselected object even though null is returned.
            if (_instance.InternalSelectEffect(effectClsId, sysHandle)) return _instance;
            else return null;
        }

        /// <summary>
        /// Null until an effect has been selected successfully.
        /// </summary>
        public Preset[] Presets
        {
            get { return _presets; }
        }

        public bool IsIWMPEffect2
        {
            get { return _isIWMPEffect2; }    
        }

        public bool IsWindowLess
        {
            get { return _isWindowLess; }
        }
    }

    #endregion
}
