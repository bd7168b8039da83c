/*
 * Checks and repairs file names for file transfer. ValidateFileName and SuggestFileRename share
 * the same character map, so any name that fails validation because of a listed character comes
 * back from SuggestFileRename with each such character replaced.
 */
using System.Collections.Generic;
using AlveNix.Cag.Core.Agent.ExtensionPoints;
using System.Linq;

namespace MacAgent
{
    public class FileTransferNameValidator : IFileTransferFileNameValidator
    {
        /// <summary>
        /// Each key is a character rejected in a file name, and its value is the character put in
        /// its place when a rename is suggested.
        /// </summary>
        private static readonly Dictionary<char, char> chartransitions = new Dictionary<char, char>()
                                                                           {
                                                                               {'<','_'},
                                                                               {'>','_'},
                                                                               {'?','_'},
                                                                               {'*','_'},
                                                                               {':','_'},
                                                                               {'"','_'},
                                                                               {'/','_'},                                                                               
                                                                               {'|','_'}
                                                                           };
        /// <summary>
        /// Names matched here case-insensitively are rejected as a whole, whatever characters they
        /// contain.
        /// </summary>
        private static readonly string[] reservedFilenames = new string[] { };

        #region IFileTransferFileNameValidator Members

        public bool ValidateFileName(string afname)
        {
            // The reserved-name test runs before the character scan, so a reserved name is refused
            // even if its characters are all allowed.
            if (reservedFilenames.Any(f => f.Equals(afname, System.StringComparison.OrdinalIgnoreCase)))
                return false;

            // Returns false at the first listed character found, so "a:b" fails on the colon.
            foreach (char c in afname)
                if (chartransitions.ContainsKey(c))
                    return false;

            return true;
        }

        /// <summary>
        /// Reserved names get an underscore appended and skip character replacement; other names go
        /// through the character map.
        /// </summary>
        public string SuggestFileRename(string afname)
        {
            if (reservedFilenames.Any(f => f.Equals(afname, System.StringComparison.OrdinalIgnoreCase)))
                return afname + "_";

            // Replaces every occurrence of each mapped character, so "a:b?.txt" becomes
            // "a_b_.txt".
            foreach (var kvp in chartransitions)
                afname = afname.Replace(kvp.Key, kvp.Value);

            return afname;
        }

        #endregion
    }
}
