/*
 * Declares two private helpers nested in the builder: a geometry-class enum and an immutable
 * record pairing a raw path with its index, area and bounds.
 */
using System;
using System.Windows;
using PriveVia.Models;

namespace PriveVia.Services
{
    public sealed partial class HpglExperimentalDocumentBuilder
    {
        /// <summary>
        /// ContourCandidate is listed first, so it is value 0, and an unassigned field of this type
        /// defaults to it rather than to Unknown.
        /// </summary>
        private enum HpglGeometryClass1021
        {
            ContourCandidate,
            ContourConnector,
            InternalLine,
            TextStroke,
            TechnicalBox,
            SymbolOrMark,
            Unknown
        }

        private sealed class PathInfo
        {
            /// <summary>
            /// Stores its arguments unchecked and read-only afterwards, so Area and Bounds are
            /// whatever the caller computed and need not match Path.
            /// </summary>
            public PathInfo(HpglExperimentalRawPath path, int index, double area, Rect bounds)
            {
                Path = path;
                Index = index;
                Area = area;
                Bounds = bounds;
            }

            public HpglExperimentalRawPath Path { get; }
            public int Index { get; }
            public double Area { get; }
            public Rect Bounds { get; }
        }
    }
}
