/*
 * Extends SS with XView's configuration. The object becomes uninitialized when no GraphEnManager
 * exists. On preload, readiness of ConfigData built from an IGXor module decides IsInitialized.
 */
using System;
using Talmerel.Maintance;
using Talmerel.Xor.Common;
using TypeLib.EnumTypes;
using TypeLib.GraphEn.Items.Main;

namespace XView
{
    public class GlobalVariables : SS
    {
        private ConfigData _configuration = null;
        /// <summary>
        /// Stays null until OnPreLoad runs.
        /// </summary>
        public ConfigData Configuration => _configuration;
        
        public GlobalVariables(IntPtr instanceManager) : base(instanceManager, GraphEnTypes.XView)
        {
            if (!IsInitialized) return;
            if (GraphEnManager == null)
            {
                IsInitialized = false;
                return;
            }
        }
        public void OnPreLoad()
        {
            _configuration = new ConfigData(GetIGrModule<IGXor>(0, 25));
            // Overwrites the flag, so the result of this configuration check decides it.
            IsInitialized = _configuration.IsReady();
        }
    }
}
