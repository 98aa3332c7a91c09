/*
 * Holds the running application's version and the latest fetched update, and compares them. An
 * update is valid when it has a BuildVersion, and counts as an update only when strictly newer.
 * Scan threads write the result and then set the volatile flag that the UI thread polls.
 */
using System;

namespace Renmeza.Torridon.ModuleSelector
{
    public class SoftwareUpdateHandler
    {
        //Holds the latest info on the newest software update available to the program.
        private SoftwareUpdateInfo mLatestUpdate;
        private volatile bool mUpdateHasBeenFound; //Used to determine if the web request has finished

        private Version mCurrentVersion; //The version of the software running

        internal SoftwareUpdateHandler(String CurrentVersion)
        {
            mCurrentVersion = new Version(CurrentVersion);
            mLatestUpdate = new SoftwareUpdateInfo();
            mUpdateHasBeenFound = false;            
        }

        /// <summary>
        /// Parses the text as a Version. On success the result also becomes the stored latest
        /// update. On failure the exception is dropped and an info with a null BuildVersion is
        /// returned, leaving the stored update unchanged.
        /// </summary>
        internal SoftwareUpdateInfo CreateUpdate(String UpdateSetup)
        {
            SoftwareUpdateInfo returnInfo = new SoftwareUpdateInfo();
            try
            {
                returnInfo.BuildVersion = new Version(UpdateSetup);
                mLatestUpdate = returnInfo;
            }
            catch(Exception)
            {
            }
            return returnInfo;
        }

        internal bool IsValidUpdate(SoftwareUpdateInfo Update)
        {
            if(Update.BuildVersion != null)
            {
                return true;
            }
            return false;
        }

        internal bool IsUpdate(SoftwareUpdateInfo Update)
        {
            if(IsValidUpdate(Update))
            {
                if(Update.BuildVersion > mCurrentVersion)
                {
                    return true;
                }
            }
            return false;
        }

        internal SoftwareUpdateInfo SoftwareUpdate
        {
            get { return mLatestUpdate; }
            set { mLatestUpdate = value; }
        }

        internal bool UpdateHasBeenFound
        {
            get { return mUpdateHasBeenFound; }
            set { mUpdateHasBeenFound = value; }
        }
    }
}
