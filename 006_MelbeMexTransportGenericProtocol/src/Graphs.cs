/*
 * In-memory model that SendGraphsSegment writes and reads: a Graph holds an id, a title and a list
 * of DataLabel entries, and each label carries an id, a name, an RGB colour and a LabelTypes
 * category.
 */
using System.Collections.Generic;
using System.Drawing;

namespace MelbeMex.Transport.GenericProtocol.DriverPoints
{
    /// <summary>
    /// SendGraphsSegment writes these values as a single byte, and only when its Version is above
    /// 1.
    /// </summary>
    public enum LabelTypes
    {
        Unknown = 0,
        Driver = 1,
        Fleet = 2,
        Level = 3,
        Day = 4,
    }

    public class DataLabel
    {
        private string _name;
        private Color _colour;
        private int _id;
        /// <summary>
        /// Set to Unknown by the three-argument constructor, which is also the value used when a
        /// version 1 payload is decoded.
        /// </summary>
        private LabelTypes _labelType;

        public int Id { get { return _id; } set { _id = value; } }
        public string Name { get { return _name; } set { _name = value; } }
        public Color Colour { get { return _colour; } set { _colour = value; } }
        public LabelTypes LabelType { get { return _labelType; } set { _labelType = value; } }

        /// <summary>
        /// Chains to the three-argument constructor, so a default label has id 0, an empty name,
        /// black and Unknown.
        /// </summary>
        public DataLabel():this(0,"", Color.Black){}
        public DataLabel(int id, string name, Color colour){
            _id = id;
            _name = name;
            _colour = colour;
            _labelType = LabelTypes.Unknown;
        }
        public DataLabel(int id, string name, Color colour, LabelTypes labelType)
        {
            _id = id;
            _name = name;
            _colour = colour;
            _labelType = labelType;
        }
    }

    public class Graph
    {
        private string _title;
        private int _id;
        private List<DataLabel> _dataLabels;

        public int Id { get { return _id; } set { _id = value; } }
        public string Title { get { return _title; } set { _title = value; } }
        /// <summary>
        /// SendGraphsSegment.GetBytes reads DataLabels.Count, so this list must not be set to null
        /// before encoding.
        /// </summary>
        public List<DataLabel> DataLabels { get { return _dataLabels; } set { _dataLabels = value; } }
        
        public Graph(){
            _id = 0;
            _title = "";
            // Both constructors create an empty list, so labels can be added straight away without
            // assigning DataLabels.
            _dataLabels = new List<DataLabel>();
        }

        public Graph(int id, string title)
        {
            _id = id;
            _title = title;
            _dataLabels = new List<DataLabel>();
        }
    }
}
