/*
 * Asks the user for a file path to save to or to open, optionally with a filter.
 */
using System;

namespace TorteDex.SensorExplorer.Model
{
    public interface ISaveOpen
    {
        string AskUserForSaveLocation();

        string AskUserForSaveLocation(String filter);

        string AskUserToOpenFile();

        string AskUserToOpenFile(String filter);
    }
}
