/*
 * Encodes and decodes a graphs segment payload: a 4-byte id, a 4-byte graph version, a one-byte
 * graph count, and then for each graph its id, an 18-length title and its labels. GetBytes
 * serializes the Graph and DataLabel model into Data before calling the base GetBytes. Decode, and
 * the constructor that wraps an existing SegmentLayer, parse Data with DecodeData in the same
 * field order. The segment Version decides whether each label carries a LabelTypes byte, so the
 * writer and the reader must agree on it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;

namespace MelbeMex.Transport.GenericProtocol.DriverPoints
{
    public class SendGraphsSegment : SegmentLayer
    {
        private int _id;
        private int _graphVersion;
        private List<Graph> _graphs;

        public int Id
        {
            get { return _id; }
            set { _id = value; }
        }


        public int GraphVersion
        {
            get { return _graphVersion; }
            set { _graphVersion = value; }
        }
        public List<Graph> Graphs
        {
            get { return _graphs; }
            set { _graphs = value; }
        }



        public SendGraphsSegment()
        {
            // New segments use version 2, so labels are written with their type byte.
            Version = 2;
            Type = (int)DriverPointsSegmentTypes.SendGraphs;
            _graphs = new List<Graph>();
        }

        /// <summary>
        /// Wraps a segment that has already been received, after checking that its type is
        /// SendGraphs (20); otherwise it throws.
        /// </summary>
        public SendGraphsSegment(SegmentLayer segment)
        {
            if(segment.Type != (int)DriverPointsSegmentTypes.SendGraphs)
                throw new Exception(string.Format("Can only create a segment of type {0}, not {1}",DriverPointsSegmentTypes.SendGraphs, segment.Type));
            
            // The incoming version is copied because DecodeData uses it to decide whether a label
            // type byte is present.
            Version = segment.Version;
            Type = (int)DriverPointsSegmentTypes.SendGraphs;
            _graphs = new List<Graph>();

            // Data must be assigned before DecodeData, which parses it from offset 0.
            Data = segment.Data;
            DecodeData();
        }

        public override byte[] GetBytes()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                Write4ByteInteger(stream, _id);
                Write4ByteInteger(stream, _graphVersion);

                // The count is a single byte, so there can be no more than 255 graphs, and no more
                // than 255 labels per graph below; the cast keeps only the low 8 bits.
                stream.WriteByte((byte)_graphs.Count);
                foreach (Graph graph in _graphs)
                {
                    Write4ByteInteger(stream, graph.Id);
                    WriteString(stream, graph.Title, 18);

                    stream.WriteByte((byte)graph.DataLabels.Count);
                    foreach (DataLabel label in graph.DataLabels)
                    {
                        Write4ByteInteger(stream, label.Id);

                        // For example, at version 2 each label is its id, one type byte, its name
                        // and three colour bytes, while at version 1 the type byte is left out.
                        if (Version > 1)
                            stream.WriteByte((byte)label.LabelType);

                        WriteString(stream, label.Name, 18);
                        // Only R, G and B are sent; the alpha channel is not transmitted.
                        stream.WriteByte(label.Colour.R);
                        stream.WriteByte(label.Colour.G);
                        stream.WriteByte(label.Colour.B);
                    }
                }

                // Data is filled before base.GetBytes runs, so the base call works on this freshly
                // encoded payload.
                Data = stream.ToArray();
                stream.Close();

                return base.GetBytes();
            }
        }

        public override int Decode(byte[] payload)
        {
            // The base decode runs first, then the payload is parsed; the return value is passed
            // back from the base call unchanged.
            int ret = base.Decode(payload);

            DecodeData();

            return ret;
        }

        /// <summary>
        /// Reads fields strictly in GetBytes order, moving offset forward with each read. Any
        /// change to the layout has to be made in both methods.
        /// </summary>
        private void DecodeData()
        {
            int offset = 0;

            _id = Read4ByteInteger(Data, ref offset);
            _graphVersion = Read4ByteInteger(Data, ref offset);

            int count = Data[offset++];
            // A new list is built, so decoding replaces any graphs set earlier rather than adding
            // to them.
            _graphs = new List<Graph>();
            for (int i=0;i<count;i++)
            {
                int graphId = Read4ByteInteger(Data, ref offset);
                string graphTitle = ReadString(Data, ref offset, 18);
                Graph graph = new Graph(graphId, graphTitle);

                int dataCount = Data[offset++];
                for (int j = 0; j < dataCount; j++)
                {
                    int labelId = Read4ByteInteger(Data, ref offset);

                    LabelTypes labelType = LabelTypes.Unknown;
                    // This must match the writer's version check; otherwise every following field
                    // would be read one byte out of place.
                    if (Version > 1)
                        labelType = (LabelTypes)Data[offset++];

                    string labelName = ReadString(Data, ref offset, 18);
                    int labelColourR = Data[offset++];
                    int labelColourG = Data[offset++];
                    int labelColourB = Data[offset++];

                    // FromArgb with three components yields an opaque colour, because alpha is not
                    // carried in the payload.
                    graph.DataLabels.Add(new DataLabel(labelId, labelName, Color.FromArgb(labelColourR, labelColourG, labelColourB),labelType));
                }

                _graphs.Add(graph);
            }
        }
    }
}
