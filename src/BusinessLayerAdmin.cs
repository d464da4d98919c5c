/*
 * Admin variant of the business layer that puts the two-character result of IsCyclon in front of
 * the caller's key, then runs the base initialization unchanged.
 */
using System;
using System.Windows.Forms;
using System.Data.SqlClient;
using IxveliaRetail_Common;
using IxveliaRetail_DAL_Local;
using IxveliaRetail_DAL_Remote;

namespace RaldaNex
{
    public class BusinessLayerAdmin : BusinessLayerBase
    {
        public override void Init(String connectionString, bool pDoRemoteInit, String aKey)
        {
            aKey = IsCyclon()+aKey;
            base.Init(connectionString, pDoRemoteInit, aKey);
        }
    }
}
