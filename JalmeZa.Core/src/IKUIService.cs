/*
 * Exposes a single action that shows the settings dialog.
 */
namespace JalmeZa.Core;

public interface IKUIService
{
    void ShowSettingsDialog();
}
