using Evritra.VantageService.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarneVel.Features.Storage
{
    /// <summary>
    /// The setting agent, the container is a path relatived from local settings, 
    /// e.g xxx or xxx/xxx/xxx, each level of container name is appended with '/'.
    /// The key-value pair is stored in flat directory end with the container path
    /// </summary>
    public sealed class SettingsAgent
    {
        /// <summary>
        /// Check if key is existing 
        /// </summary>
        /// <param name="container">container.</param>
        /// <param name="key">key.</param>
        /// <returns>if key is existing, return true, else return false.</returns>
        public static bool ContainsKey(string container, string key)
        {
            // Reading values creates the container path if it is missing. Keys match here ignoring
            // case, while SettingsContainer.GetValue compares them exactly.
            var settingsContainer = new SettingsContainer(container);
            foreach (var keyValuePair in settingsContainer.GetValues())
            {
                if (keyValuePair.Key.Equals(key, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Get value of specificed key in container
        /// </summary>
        /// <param name="container">container.</param>
        /// <param name="key">key.</param>
        /// <returns>if key is existing, return its value, else return null.</returns>
        public static object GetValue(string container, string key)
        {
            object ret = null;

            // Any failure, including a container path that does not exist, is logged and yields
            // null.
            try
            {
                var settingsContainer = new SettingsContainer(container);
                ret = settingsContainer.GetValue(key);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Info($"Exception while GetValue. container:{container}, key: {key}, ErrMsg: {e.Message}");
            }

            return ret;
        }

        /// <summary>
        /// Set setting
        /// </summary>
        /// <param name="container">container.</param>
        /// <param name="key">key.</param>
        /// <param name="value">value.</param>
        public static void SetValue(string container, string key, object value)
        {
            try
            {
                // SettingsContainer rejects a null value or a blank key by returning false. That
                // result is discarded here, so such calls change nothing.
                var settingsContainer = new SettingsContainer(container);
                settingsContainer.SetValue(key, value);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Info($"Exception while ContainsKey: container: {container}, key: {key}, value: {value}, ErrMsg: {e.Message}");
            }
        }

        /// <summary>
        /// Delete setting by key
        /// </summary>
        /// <param name="container">container.</param>
        /// <param name="key">key.</param>
        public static void DeleteKey(string container, string key)
        {
            try
            {
                var settingsContainer = new SettingsContainer(container);
                settingsContainer.DeleteValue(key);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Info($"Exception while DeleteKey. container: {container}, key: {key}, ErrMsg: {e.Message}");
            }
        }
    }

    /// <summary>
    /// Wraps a '/'-separated path under the app's LocalSettings; "a/b/c" is container c inside b
    /// inside a. Every call walks the path again from the root.
    /// </summary>
    internal sealed class SettingsContainer
    {
        private readonly string _relativeContainerPath;

        private Windows.Storage.ApplicationDataContainer _rootContainer;

        public SettingsContainer(string relativePath)
        {
            _rootContainer = Windows.Storage.ApplicationData.Current.LocalSettings;
            // A blank path becomes empty, which GetContainerFromPath resolves to no container.
            // Value calls then return null, false or an empty dictionary.
            _relativeContainerPath = string.IsNullOrWhiteSpace(relativePath) ? string.Empty : relativePath;
        }

        /// <summary>
        /// Create a sub container according to sub container name.
        /// </summary>
        /// <param name="containerName">sub container name.</param>
        /// <returns>Create success or not.</returns>
        public bool CreateSubContainer(string containerName)
        {
            var result = false;
            var subContainer = GetContainerFromPath(_relativeContainerPath + "/" + containerName, true);
            if (subContainer != null)
            {
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Delete a sub container sub container name.
        /// </summary>
        /// <param name="containerName">sub container name.</param>
        /// <returns>Delete success or not.</returns>
        public bool DeleteSubContainer(string containerName)
        {
            var result = false;
            var current = GetCurrentContainer();
            var subContainer = GetContainerFromPath(_relativeContainerPath + "/" + containerName, false);
            if (subContainer != null && subContainer.Containers != null && subContainer.Containers.Any())
            {
                current.DeleteContainer(containerName);
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Delete a value according value name.
        /// </summary>
        /// <param name="valueName">The value name.</param>
        /// <returns>Delete success or not.</returns>
        public bool DeleteValue(string valueName)
        {
            var result = false;
            // The path is created when missing, so deleting from an absent container leaves an
            // empty one behind.
            var container = GetContainerFromPath(_relativeContainerPath, true);
            if (container != null)
            {
                result = container.Values.Remove(valueName);
            }

            return result;
        }

        /// <summary>
        /// Get a sub container by sub container name.
        /// </summary>
        /// <param name="containerName">sub container name.</param>
        /// <returns>The sub container.</returns>
        public SettingsContainer GetSubContainer(string containerName)
        {
            SettingsContainer container = null;
            var current = GetCurrentContainer();
            var subContainer = current.Containers.Where(x => x.Key == containerName).FirstOrDefault();
            // A default KeyValuePair has a null Key, so a null Key means no match was found.
            if (subContainer.Key != null)
            {
                container = new SettingsContainer(_relativeContainerPath + "/" + containerName);
            }

            return container;
        }

        /// <summary>
        /// Get all sub containers name.
        /// </summary>
        /// <returns>All sub containers name.</returns>
        public IEnumerable<string> GetSubContainerNames()
        {
            var list = new List<string>();
            var current = GetCurrentContainer();
            var keys = current.Containers.Keys;
            if (keys != null)
            {
                foreach (var key in keys)
                {
                    list.Add(key);
                }
            }

            return list;
        }

        /// <summary>
        /// Get a single value.
        /// </summary>
        /// <param name="valueName">Value name.</param>
        /// <returns>The value according to key;return null, if not find it.</returns>
        public object GetValue(string valueName)
        {
            object result = null;

            // With the Existing disposition a missing segment is not created.
            // SettingsAgent.GetValue turns that failure into null.
            var container = GetContainerFromPath(_relativeContainerPath, false);
            if (container != null && container.Values != null && container.Values.Any())
            {
                foreach (var keyValuePair in container.Values)
                {
                    // Exact, case-sensitive match.
                    if (keyValuePair.Key.Equals(valueName))
                    {
                        result = keyValuePair.Value;
                        break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Get all values from current container.
        /// </summary>
        /// <returns>A dictionary with key-value items.</returns>
        public IDictionary<string, object> GetValues()
        {
            var values = new Dictionary<string, object>();

            // Creates missing containers, so reading an absent path also creates it.
            var container = GetContainerFromPath(_relativeContainerPath, true);
            if (container != null && container.Values != null)
            {
                foreach (var keyValuePair in container.Values)
                {
                    values.Add(keyValuePair.Key, keyValuePair.Value);
                }
            }

            return values;
        }

        /// <summary>
        /// Set a value under current container.
        /// </summary>
        /// <param name="valueName">value name.</param>
        /// <param name="theValue">the value.</param>
        /// <returns>Success or failed.</returns>
        public bool SetValue(string valueName, object theValue)
        {
            var result = false;

            var container = GetContainerFromPath(_relativeContainerPath, true);
            // A null value is refused, so a key cannot be cleared by storing null; DeleteValue
            // removes it.
            if (container != null && !string.IsNullOrWhiteSpace(valueName) && theValue != null)
            {
                result = true;
                if (container.Values != null)
                {
                    container.Values[valueName] = theValue;
                }

                return result;
            }

            return result;
        }

        /// <summary>
        /// The container this agent stands for: LocalSettings itself for an empty path.
        /// </summary>
        private Windows.Storage.ApplicationDataContainer GetCurrentContainer() =>
            string.IsNullOrEmpty(_relativeContainerPath) ? _rootContainer : GetContainerFromPath(_relativeContainerPath, true);

        /// <summary>
        /// According to the sub level path, find the container.
        /// </summary>
        /// <param name="path">Sub level path name.</param>
        /// <param name="createIfDoesNotExist">True or false.</param>
        /// <returns>The container.</returns>
        private Windows.Storage.ApplicationDataContainer GetContainerFromPath(string path, bool createIfDoesNotExist)
        {
            Windows.Storage.ApplicationDataContainer container = null;
            // A null, empty or whitespace path gives null rather than the root, so values are
            // never stored directly in LocalSettings.
            if (path != null && !string.IsNullOrWhiteSpace(path))
            {
                // Empty segments are skipped. "a//b/" splits into "a", "", "b", "" and resolves to
                // the same container as "a/b".
                string[] subPath = path.Split('/');
                if (subPath.Any())
                {
                    container = _rootContainer;
                    foreach (var item in subPath)
                    {
                        if (!string.IsNullOrWhiteSpace(item))
                        {
                            if (createIfDoesNotExist)
                            {
                                // Always opens the existing container or creates it.
                                container = container.CreateContainer(item, Windows.Storage.ApplicationDataCreateDisposition.Always);
                            }
                            else
                            {
                                container = container.CreateContainer(item, Windows.Storage.ApplicationDataCreateDisposition.Existing);
                            }
                        }
                    }
                }
            }

            return container;
        }
    }
}
