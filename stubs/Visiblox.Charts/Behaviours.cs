// Stand-in for Visiblox.Charts' behaviours (BehaviourBase, BehaviourManager, ZoomBehaviour): only the members 001 calls.
// The zoom behaviour zooms the chart's axes about their centre with the mouse wheel.
namespace Visiblox.Charts
{
    using System;
    using System.Collections.ObjectModel;
    using System.Windows.Input;

    public abstract class BehaviourBase
    {
        protected BehaviourBase()
        {
            IsEnabled = true;
        }

        public object Tag { get; set; }
        public bool IsEnabled { get; set; }

        /// <summary>Returns true when the behaviour changed the chart.</summary>
        protected internal virtual bool OnMouseWheel(Chart chart, MouseWheelEventArgs e)
        {
            return false;
        }
    }

    public class BehaviourManager : BehaviourBase
    {
        public BehaviourManager()
        {
            Behaviours = new ObservableCollection<BehaviourBase>();
        }

        public ObservableCollection<BehaviourBase> Behaviours { get; private set; }

        /// <summary>When false only the first enabled behaviour acts.</summary>
        public bool AllowMultipleEnabled { get; set; }

        protected internal override bool OnMouseWheel(Chart chart, MouseWheelEventArgs e)
        {
            bool changed = false;
            foreach (BehaviourBase behaviour in Behaviours)
            {
                if (behaviour == null || !behaviour.IsEnabled)
                    continue;
                changed |= behaviour.OnMouseWheel(chart, e);
                if (!AllowMultipleEnabled)
                    break;
            }
            return changed;
        }
    }

    public class ZoomBehaviour : BehaviourBase
    {
        public ZoomBehaviour()
        {
            XZoomEnabled = true;
            YZoomEnabled = true;
            RestrictZoomOutToInitialRange = true;
        }

        public bool XZoomEnabled { get; set; }
        public bool YZoomEnabled { get; set; }
        public bool RestrictZoomOutToInitialRange { get; set; }

        protected internal override bool OnMouseWheel(Chart chart, MouseWheelEventArgs e)
        {
            double factor = e.Delta > 0 ? 0.8 : 1.25;
            bool changed = false;
            if (XZoomEnabled)
                changed |= ZoomAxis(chart.XAxis, factor);
            if (YZoomEnabled)
            {
                foreach (IAxis axis in chart.YAxes())
                    changed |= ZoomAxis(axis, factor);
            }
            return changed;
        }

        private bool ZoomAxis(IAxis axis, double factor)
        {
            if (axis == null)
                return false;
            if (axis.Zoom == null)
                axis.Zoom = new Zoom();
            double centre = axis.Zoom.Offset + axis.Zoom.Scale / 2;
            double scale = axis.Zoom.Scale * factor;
            if (RestrictZoomOutToInitialRange)
                scale = Math.Min(scale, 1.0);
            double offset = centre - scale / 2;
            if (RestrictZoomOutToInitialRange)
                offset = Math.Max(0, Math.Min(offset, 1 - scale));
            axis.Zoom.Scale = scale;
            axis.Zoom.Offset = offset;
            return true;
        }
    }
}
