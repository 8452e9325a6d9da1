using System.Xml;

namespace PrisaRix.WindowsService
{
    /// <summary>
    /// This class is used as a simple struct to allow me
    /// sub-scores to different Products so that a priority
    /// ranking system can be put in place for any false
    /// results that might have occurred.
    /// This is just a POCO class.
    /// </summary>
    public class ProductNameHit
    {
        private XmlNode hitNodeValue = null;
        /// <summary>
        /// Null until a caller assigns the matching node. Nothing here validates it.
        /// </summary>
        public XmlNode hitNode
        {
            get { return hitNodeValue; }
            set { hitNodeValue = value; }
        }

        private int weightValue = 0;
        /// <summary>
        /// Starts at 0, and no range is enforced.
        /// </summary>
        public int weight
        {
            get { return weightValue; }
            set { weightValue = value; }
        }
    }
}
