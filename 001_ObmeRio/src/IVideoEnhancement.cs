namespace ObmeRio
{
    using System;

    #region Delegates
    /// <summary>
    /// Delegate for VideoEnhance property changed event
    /// </summary>
    /// <param name="propertyName">Name of the updated property</param>
    /// <param name="value">Value of the updated property</param>
    public delegate void VideoEnhancePropertyChanged(string propertyName, object value);
    #endregion

    /// <summary>
    /// Interface for video enhance
    /// </summary>
    public interface IVideoEnhancement
    {

        #region Events
        /// <summary>
        /// VideoEnhance property changed event
        /// </summary>
        event VideoEnhancePropertyChanged OnVideoEnhancePropertyChanged;
        #endregion

        #region Interfaces
        /// <summary>
        /// Init Video Enhancement
        /// </summary>
        void InitVideoEnhancement();

        /// <summary>
        /// Set Sender ID
        /// </summary>
        /// <param name="senderId">senderID to set</param>
        void SetSenderId(string senderId);

        /// <summary>
        /// Turn on/off video enhance
        /// </summary>
        /// <param name="flag">flag to turn on/off</param>
        /// <returns>operation result: 0x00000000 success, other value fail</returns>
        long SetToggle(uint flag);

        /// <summary>
        /// Get video enhance toggle state
        /// </summary>
        /// <param name="flag">flag to turn on/off</param>
        /// <returns>operation result: 0x00000000 success, other value fail</returns>
        long GetToggle(ref uint flag);

        /// <summary>
        /// Adjust light level
        /// </summary>
        /// <param name="light">value to set</param>
        /// <returns>operation result: 0x00000000 success, other value fail</returns>
        long SetLight(uint light);

        /// <summary>
        /// Get light level
        /// </summary>
        /// <param name="light">light value</param>
        /// <returns>operation result: 0x00000000 success, other value fail</returns>
        long GetLight(ref uint light);

        /// <summary>
        /// Adjust intensity level
        /// </summary>
        /// <param name="intensity">value to set</param>
        /// <returns>operation result: 0x00000000 success, other value fail</returns>
        long SetIntensity(Int32 intensity);

        /// <summary>
        /// Get intensity level
        /// </summary>
        /// <param name="intensity">intensity value</param>
        /// <returns>operation result: 0x00000000 success, other value fail</returns>
        long GetIntensity(ref Int32 intensity);

        /// <summary>
        /// Adjust color level
        /// </summary>
        /// <param name="color">value to set</param>
        /// <returns>operation result: 0x00000000 success, other value fail</returns>
        long SetColor(Int32 color);

        /// <summary>
        /// Get color level
        /// </summary>
        /// <param name="color">color value</param>
        /// <returns>operation result: 0x00000000 success, other value fail</returns>
        long GetColor(ref Int32 color);

        /// <summary>
        /// Call DLL API, set light, intensity and color one time
        /// </summary>
        /// <param name="light">value of light to set</param>
        /// <param name="intensity">value of intensity to set</param>
        /// <param name="color">value of color to set</param>
        /// <returns>operation result: 0x00000000 success, other value fail</returns>
        long SetEffects(uint light, Int32 intensity, Int32 color);

        /// <summary>
        /// Call DLL API, get light, intensity and color one time
        /// </summary>
        /// <param name="light">value of light to get</param>
        /// <param name="intensity">value of intensity to get</param>
        /// <param name="color">value of color to get</param>
        /// <returns>operation result: 0x00000000 success, other value fail</returns>
        long GetEffects(ref uint light, ref Int32 intensity, ref Int32 color);

        /// <summary>
        /// Get light scope
        /// </summary>
        /// <param name="min">min value</param>
        /// <param name="max">max value</param>
        /// <returns>operation result: 0x00000000 success, other value fail</returns>
        long GetLightScope(ref Int32 min, ref Int32 max);

        /// <summary>
        /// Get intensity scope
        /// </summary>
        /// <param name="min">min value</param>
        /// <param name="max">max value</param>
        /// <returns>operation result: 0x00000000 success, other value fail</returns>
        long GetIntensityScope(ref Int32 min, ref Int32 max);

        /// <summary>
        /// Get color scope
        /// </summary>
        /// <param name="min">min value</param>
        /// <param name="max">max value</param>
        /// <returns>operation result: 0x00000000 success, other value fail</returns>
        long GetColorScope(ref Int32 min, ref Int32 max);

        /// <summary>
        /// Get current State
        /// </summary>
        /// <param name="currentState">current state value</param>
        /// <returns>operation result: 0x00000000 success, other value fail</returns>
        long GetCurrentState(ref bool currentState);


        /// <summary>
        /// Set LLE active state
        /// </summary>
        /// <param name="state">value of active state to set</param>
        /// <returns>operation result: 0x00000000 success, other value fail</returns>
        long SetLLEActiveState(bool state);

        /// <summary>
        /// Get LLE active state
        /// </summary>
        /// <param name="state">value of active state to get</param>
        /// <returns>operation result: 0x00000000 success, other value fail</returns>
        long GetLLEActiveState(ref bool state);

        /// <summary>
        /// Subscribe to video enhancement notifications
        /// </summary>
        void SubscribeNotification();

        /// <summary>
        /// Unsubscribe from video enhancement notifications
        /// </summary>
        void UnsubscribeNotification();
        #endregion
    }
}
