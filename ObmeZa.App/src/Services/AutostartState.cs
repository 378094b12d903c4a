/*
 * Names the three autostart conditions that the app's services distinguish between.
 */
namespace ObmeZa.App.Services;

public enum AutostartState
{
    Disabled,
    Enabled,
    OtherTarget,
}
