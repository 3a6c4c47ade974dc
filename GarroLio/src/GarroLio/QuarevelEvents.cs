/*
 * Declares delegate types for settings, enablement, blending, crop, automation, server-failure and
 * batch notifications. The file only fixes handler signatures; nothing in it raises or subscribes
 * to any event.
 */
namespace GarroLio
{
	using System.Drawing;

    public class QuarevelEvents {
        /// <summary>
        /// The bool parameter is passed through as given; this file does not define what sets it.
        /// </summary>
        public delegate void SettingsChangedHandler( bool manual );
        public delegate void SettingsSavedHandler( string fileName );
        public delegate void SettingsChangingHandler( bool manual );
        public delegate void SaveAsEnabledHandler( bool enabled );
        public delegate void ToneMapEnabledHandler( bool enabled );
        public delegate void FinishingTouchEnabledHandler( bool enabled );
        public delegate void ViewSaveSettingsEnabledHandler(bool enabled);
        public delegate void ReprocessEnabledHandler( bool enabled );
        public delegate void ToneMappingHandler();
        public delegate void ToneMapFontChangedHandler( bool regularFont );
        /// <summary>
        /// These three handlers use the sender-plus-arguments shape. The other handlers take plain
        /// values.
        /// </summary>
        public delegate void AutomationEventHandler( object sender, AutomationEventArgs args );
        public delegate void ControlScaledHandler(object sender, ControlScaledEventArgs args);
        public delegate void ProcessingServerFailureHandler( object sender, ProcessingServerFailureEventArgs args );
        public delegate void BlendingMethodChangedHandler( EBlendingType method );
        public delegate void CropRegionChangedHandler( Rectangle newCropRect );
        /// <summary>
        /// Carries a current value and a maximum value, so a subscriber can compute a fraction such
        /// as 3 of 17.
        /// </summary>
        public delegate void BatchProgressNumberHandler( int curVal, int maxVal );
        public delegate void BatchProgressHandler( string progressMessage, ELoggingType messageType );
        /// <summary>
        /// Receives a single flag for whether the batch run was cancelled.
        /// </summary>
        public delegate void BatchFinishedHandler( bool cancelled );
    }
}
