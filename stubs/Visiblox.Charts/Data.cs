// Stand-in for Visiblox.Charts' data types (DataPoint<Tx,Ty>, DataSeries<Tx,Ty>): only the members 001 calls.
namespace Visiblox.Charts
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;

    internal interface IDataPoint
    {
        IComparable X { get; }
        IComparable Y { get; }
    }

    public interface IDataSeries : System.Collections.IEnumerable, INotifyCollectionChanged
    {
        string Title { get; set; }
    }

    public class DataPoint<Tx, Ty> : IDataPoint
        where Tx : IComparable
        where Ty : IComparable
    {
        public DataPoint(Tx x, Ty y)
        {
            X = x;
            Y = y;
        }

        public Tx X { get; private set; }
        public Ty Y { get; private set; }

        IComparable IDataPoint.X { get { return X; } }
        IComparable IDataPoint.Y { get { return Y; } }
    }

    public class DataSeries<Tx, Ty> : ObservableCollection<DataPoint<Tx, Ty>>, IDataSeries
        where Tx : IComparable
        where Ty : IComparable
    {
        private string _title;

        public string Title
        {
            get { return _title; }
            set
            {
                _title = value;
                OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Title"));
            }
        }

        /// <summary>Adds the points in order and tells the chart once.</summary>
        public void AddRange(IEnumerable<DataPoint<Tx, Ty>> points)
        {
            foreach (DataPoint<Tx, Ty> point in points)
                Items.Add(point);
            OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Count"));
            OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}
