using System;

namespace RaldaNex
{
    /// <summary>
    /// The business layer of the point of sale, made by RaldaNex.Init when AppType is POS.
    /// </summary>
    public class BusinessLayerPOS : BusinessLayerBase
    {
    }
}
