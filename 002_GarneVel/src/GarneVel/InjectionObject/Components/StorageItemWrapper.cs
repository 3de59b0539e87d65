/*
 * Exposes a WinRT storage item to script through COM as read-only properties plus rename, delete
 * and type checks. Enum values cross the boundary as plain ints and are cast back to WinRT enums.
 * The asynchronous operations run under Task.Run and report back through one of two script
 * callbacks.
 */
using GarneVel.Utilities.COM;
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.Storage;

namespace GarneVel.InjectionObject.Components
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class StorageItemWrapper
    {
        private IStorageItem _storageItem;
        internal StorageItemWrapper(IStorageItem storageItem)
        {
            _storageItem = storageItem;
        }

        public int Attributes
        {
            get
            {
                // Returns the FileAttributes flags as an int, so script must test the bits itself.
                return (int)_storageItem.Attributes;
            }
        }
        public double DateCreated
        {
            get
            {
                // DateTimeOffset ticks are 100-nanosecond units counted from year 1. Current dates
                // are near 6.4e17, which is above 2^53, so the double may round away the lowest
                // ticks.
                return _storageItem.DateCreated.Ticks;
            }
        }
        public string Name
        {
            get
            {
                return _storageItem.Name;
            }
        }
        public string Path
        {
            get
            {
                return _storageItem.Path;
            }
        }

        /// <summary>
        /// On success callback gets no arguments, and on failure exceptionCallback gets only the
        /// exception message. option selects the NameCollisionOption behaviour used when
        /// desiredName already exists.
        /// </summary>
        public void RenameAsync(string desiredName, int option, object callback, object exceptionCallback)
        {
            Task.Run(async () =>
            {
                try
                {
                    await _storageItem.RenameAsync(desiredName, (NameCollisionOption)option);
                    COMHelper.InvokeJsCallBack(callback, new object[0]);
                }
                catch(Exception e)
                {
                    COMHelper.InvokeJsCallBack(exceptionCallback, new object[] { e.Message });
                }
            });
        }

        public void DeleteAsync(int option, object callback, object exceptionCallback)
        {
            Task.Run(async () =>
            {
                try
                {
                    await _storageItem.DeleteAsync((StorageDeleteOption)option);
                    COMHelper.InvokeJsCallBack(callback, new object[0]);
                }
                catch (Exception e)
                {
                    COMHelper.InvokeJsCallBack(exceptionCallback, new object[] { e.Message });
                }
            });
        }

        public bool IsOfType(int type)
        {
            // type is a StorageItemTypes value, for example 1 for File or 2 for Folder.
            return _storageItem.IsOfType((StorageItemTypes)type);
        }
    }
}
