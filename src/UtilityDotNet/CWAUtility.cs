/*
 * Builds the brand folder path under Program Files without checking that the folder exists.
 */
using System;
using System.IO;

namespace UtilityDotNet
{
    public class CWAUtility
    {
        public string GetProgramFilesObrotroLocation()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Obrotro");
        }
    }
}
