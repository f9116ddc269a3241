/*
 * A response domain carrying a multilingual text value. When change tracking is enabled, that text
 * is watched ahead of the shared ResponseDomain properties.
 */
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi
{
    public class ResponseText
        : ResponseDomain
    {
        public MultilingualString Text
        {
            get { return TextField; }
        }

        override protected void WatchProperties()
        {
            if (VersionableBase.DisableChangeTracking)
            {
                return;
            }

            WatchProperty(Text, "Text");

            base.WatchProperties();
        }

        private MultilingualString TextField = new MultilingualString();
    }
}
