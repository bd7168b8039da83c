/*
 * Looks up the Unix user that owns a file through Mono.Unix and returns that user's numeric id
 * paired with the user name.
 */
using AlveNix.Cag.Core.Agent.ExtensionPoints;
using Mono.Unix;
using System;

namespace MacAgent
{
    public class MacFileSystemInfoHelper : IFileSystemInfoHelper
    {

        public Tuple<long, string> GetFileOwner(string fname)
        {
            UnixFileSystemInfo fileInfo = new UnixFileInfo(fname);
            UnixUserInfo userInfo = fileInfo.OwnerUser;
            return new Tuple<long, string>(userInfo.UserId, userInfo.UserName);
        }
    }
}
