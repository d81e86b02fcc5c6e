/*
 * A ScriptableObject asset that configures the Log system. It is loaded from Resources at
 * "Settings/LogSystem" before the splash screen. It sets the global filter level, adds the Unity
 * integration and two outputs, the Unity console and a file under persistentDataPath/log, and then
 * applies the per-category levels. OnEnable also builds CategoryFiltersMap from the serialized
 * category array.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Bloom.QuavoTra.Common;
using UnityEngine;
using UnityEngine.Rendering;

namespace Bloom.QuavoTra.Unity
{
    public class LogSystemSettings : ScriptableObject
    {
        public const string resourcePath = "Settings/LogSystem";
        public const string mySettingsPath = "Assets/Resources/Settings/LogSystem";

        /// <summary>
        /// One category's level. The level-only constructor leaves the name empty, and
        /// InitializeLog skips entries with an empty name.
        /// </summary>
        [Serializable]
        public struct CategoryFilterLevel
        {
            [SerializeField]
            public string CategoryName;
            [SerializeField]
            public LogLevel FilterLevel;

            public CategoryFilterLevel(string name, LogLevel level)
            {
                CategoryName = name;
                FilterLevel = level;
            }

            public CategoryFilterLevel(LogLevel level)
            {
                CategoryName = string.Empty;
                FilterLevel = level;
            }
        }

        [SerializeField]
        public LogLevel FilterLevel;

        [SerializeField, HideInInspector]
        private CategoryFilterLevel[] CategoryFilters;

        public Dictionary<string, LogLevel> CategoryFiltersMap;

        /// <summary>
        /// Log.Initialize runs before the filter, integration and outputs are set up.
        /// </summary>
        public void InitializeLog()
        {
            Log.Initialize();
            Log.SetFilterLevel(FilterLevel, null);
            Log.AddIntegration(Singleton<UnityLogIntegration>.Instance);
            Log.AddOutput(Singleton<UnityOutput>.Instance);
            Log.AddOutput(FileOutput.Get(Path.Combine(Application.persistentDataPath, "log")));
            foreach (var f in CategoryFilters)
            {
                if (string.IsNullOrEmpty(f.CategoryName)) continue;
                Log.SetCategoryLevel(f.CategoryName, f.FilterLevel);
            }
        }

        /// <summary>
        /// Runs by itself before the splash screen. If the asset is missing from Resources, nothing
        /// is configured.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSplashScreen)]
        public static void InitLogBeforeSplash()
        {
            var settings = Resources.Load<LogSystemSettings>(resourcePath);
            if (settings != null)
                settings.InitializeLog();
        }

        /// <summary>
        /// Dictionary.Add throws on a repeated category name, so names must be unique. Unlike
        /// InitializeLog, this method keeps entries with empty names.
        /// </summary>
        public void BuildAfterDeserialize()
        {
            CategoryFiltersMap = new Dictionary<string, LogLevel>();
            if (CategoryFilters == null) return;
            foreach (var categoryLevel in CategoryFilters)
                CategoryFiltersMap.Add(categoryLevel.CategoryName, categoryLevel.FilterLevel);
        }

        protected void OnEnable()
        {
            BuildAfterDeserialize();
        }
    }
}
