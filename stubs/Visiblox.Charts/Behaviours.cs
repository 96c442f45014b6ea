// Stand-in for Visiblox.Charts' behaviours (BehaviourBase, BehaviourManager, ZoomBehaviour): only the members 001 calls.
// The zoom behaviour zooms the chart's Y axes about their centre with the mouse wheel (001 turns X zoom and
// the restriction to the initial range off, and lets every enabled behaviour act).
namespace Visiblox.Charts
{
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

        public bool AllowMultipleEnabled { get; set; }

        protected internal override bool OnMouseWheel(Chart chart, MouseWheelEventArgs e)
        {
            bool changed = false;
            foreach (BehaviourBase behaviour in Behaviours)
            {
                if (behaviour == null || !behaviour.IsEnabled)
                    continue;
                changed |= behaviour.OnMouseWheel(chart, e);
            }
            return changed;
        }
    }

    public class ZoomBehaviour : BehaviourBase
    {
        public ZoomBehaviour()
        {
            YZoomEnabled = true;
        }

        public bool XZoomEnabled { get; set; }
        public bool YZoomEnabled { get; set; }
        public bool RestrictZoomOutToInitialRange { get; set; }

        protected internal override bool OnMouseWheel(Chart chart, MouseWheelEventArgs e)
        {
            double factor = e.Delta > 0 ? 0.8 : 1.25;
            bool changed = false;
            if (YZoomEnabled)
            {
                foreach (IAxis axis in chart.YAxes())
                    changed |= ZoomAxis(axis, factor);
            }
            return changed;
        }

        private bool ZoomAxis(IAxis axis, double factor)
        {
            double centre = axis.Zoom.Offset + axis.Zoom.Scale / 2;
            double scale = axis.Zoom.Scale * factor;
            double offset = centre - scale / 2;
            axis.Zoom.Scale = scale;
            axis.Zoom.Offset = offset;
            return true;
        }
    }
}
