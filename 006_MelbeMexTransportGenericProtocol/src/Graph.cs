/*
 * Holds a graph's id and title, both fixed once constructed, plus a list of DataLabel entries that
 * starts empty.
 */
using System.Collections.Generic;

namespace MelbeMex.Transport.GenericProtocol.DriverPoints
{
    public class Graph
    {
        private int _id;
        private string _title;
        private List<DataLabel> _dataLabels;
        public int Id { get { return _id; } }
        public string Title { get { return _title; } }
        /// <summary>
        /// The getter returns the same list object each time, so callers add labels to it in place.
        /// </summary>
        public List<DataLabel> DataLabels { get { return _dataLabels; } }
        public Graph(int id, string title)
        {
            _id = id;
            _title = title;
            _dataLabels = new List<DataLabel>();
        }
    }
}
