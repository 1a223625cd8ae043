using DalveTra.Core.PropHelper;
using System;
using System.ComponentModel;

namespace DalveTra.LanreLio.GeneralApi.SplineConversion
{
    public class SplineSet : INotifyPropertyChanged, IComparable<SplineSet>
    {
        /// <summary>
        /// Number of floats one set takes when serialized: X, Y, A3, A2, A1, A0.
        /// </summary>
        public const int NrOfElements = 6;
        protected NotifyProperty Props;

        /// <summary>
        /// The x coordinate
        /// </summary>
        public double X
        {
            // The value is read and written through Props by property name; 0 is the value
            // returned before any set.
            get { return Props.Get(0); }
            set { Props.Set(value); }
        }

        /// <summary>
        /// The y coordinate
        /// </summary>
        public double Y
        {
            get { return Props.Get(0); }
            set { Props.Set(value); }
        }

        // Functions with A_n * (x-x0)^n
        /// <summary>
        /// <see cref="X"/>
        /// </summary>
        public double A3
        {
            get { return Props.Get(0); }
            set { Props.Set(value); }
        }
        /// <summary>
        /// <see cref="X"/>
        /// </summary>
        public double A2
        {
            get { return Props.Get(0); }
            set { Props.Set(value); }
        }
        /// <summary>
        /// <see cref="X"/>
        /// </summary>
        public double A1
        {
            get { return Props.Get(0); }
            set { Props.Set(value); }
        }
        /// <summary>
        /// <see cref="X"/>
        /// </summary>
        public double A0
        {
            get { return Props.Get(0); }
            set { Props.Set(value); }
        }
        /// <summary>
        /// Property-changed event
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate { };

        /// <summary>
        /// empty constructior
        /// </summary>
        public SplineSet()
        {
            Props = new NotifyProperty(this);
        }

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="x">the x value</param>
        /// <param name="y">the y value</param>
        public SplineSet(double x, double y)
        {
            Props = new NotifyProperty(this);

            X = x;
            Y = y;
        }

        /// <summary>
        /// Creates a spline set from an span
        /// </summary>
        /// <param name="inputData">Span with the input data at least 6 elements</param>
        public SplineSet(Span<float> inputData)
        {
            Props = new NotifyProperty(this);

            DeserializeUpdate(inputData);
        }

        /// <summary>
        /// Deserializes and updates an existing SplineSet
        /// </summary>
        /// <param name="inputData">Span with the input data with a least 6 elements</param>
        public void DeserializeUpdate(Span<float> inputData)
        {
            // The span must be exactly six long, not just at least six as the doc comment says; a
            // longer slice throws.
            if (inputData.Length != NrOfElements)
                throw new ArgumentException("The inputData Length must have a Length of " + NrOfElements);

            // The order of fields must match Serialize, with the coefficients running from A3 down
            // to A0.
            X = inputData[0];
            Y = inputData[1];
            A3 = inputData[2];
            A2 = inputData[3];
            A1 = inputData[4];
            A0 = inputData[5];
        }

        /// <summary>
        /// Serializes the item to an span
        /// </summary>
        /// <param name="outputData">The span to put the data in (at least 6 elements)</param>
        public void Serialize(Span<float> outputData)
        {
            if (outputData.Length != NrOfElements)
                throw new ArgumentException("The outputData Length must have a Length of " + NrOfElements);

            // Values are narrowed to float for the device, so precision past about seven digits is
            // lost on a round trip.
            outputData[0] = (float)X;
            outputData[1] = (float)Y;
            outputData[2] = (float)A3;
            outputData[3] = (float)A2;
            outputData[4] = (float)A1;
            outputData[5] = (float)A0;
        }
        /// <summary>
        /// Compares the position (X value)
        /// </summary>
        /// <param name="other">The object to compare to</param>
        /// <returns>0 if same X else order by X</returns>
        public int CompareTo(SplineSet other)
        {
            if (this.X > other.X) return 1;
            if (this.X < other.X) return -1;
            return 0;
        }
    }
}
