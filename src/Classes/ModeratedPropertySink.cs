using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;

namespace MediaController.Classes
{
    //
    // see: http://www.codeproject.com/KB/WPF/WPFProgressBar.aspx?msg=2570051#xx2570051xx
    //
    // use to hold onto each individual property that needs to be delayed before mirroring.
    public class ModeratedPropertySink<T> : INotifyPropertyChanged where T : IComparable
    {
        private T _value; 		// last good value
        private T _newValue; 		// value to set when timer expires
        private int _interval; 		// delay time in milliseconds
        private DispatcherTimer _timer; 	// timer
        private bool fFirstValueChange = true; 	// special case for first value
        public ModeratedPropertySink(int interval)
        {
            _interval = interval;
            // Ticks run on the application's UI dispatcher, so Application.Current must exist when
            // this is constructed.
            _timer = new DispatcherTimer(DispatcherPriority.Normal, Application.Current.Dispatcher);

            // Set up the timer
            _timer.Interval = TimeSpan.FromMilliseconds(interval);

            _timer.Tick += new EventHandler(_timer_Tick);

            // Empty handler lets PropertyChanged be raised without a null check.
            PropertyChanged = (s, e) => { };
        }
        // This is the "Moderated Value" - the value of a property that has been delayed using the logic in this class
        public T Value
        {
            get { return _value; }
        }
        // For debugging 
        public T NewValue
        {
            get { return _newValue; }
        }
        /// <summary>
        /// Timer Tick handler. Time to update our current good value with the pending new value. Raise the
        /// PropertyChanged event with the moderated changed value.
        /// </summary>
        private void _timer_Tick(object sender, EventArgs e)
        {
            // DispatcherTimer repeats until stopped; stopping makes each burst of values publish
            // once.
            _timer.Stop();
            _value = _newValue;

            PropertyChanged(this, new PropertyChangedEventArgs("Value"));
        }
        /// <summary>
        /// This is the call to set a new value in our little data structure. It will start the timer that
        /// when expired will change the moderated _value and raise the PropertyChanged event. However, 
        /// the special cases are, if the value to set is the same as the current value, nothing needs to happen.
        /// The other special case is that when setting the first value, we do not use a delay. It is instant.
        /// If the value being set is the same as the currently pending value being delayed, we can ignore it. Again nothing needs to happen.
        /// </summary>
        public void SetValue(T val)
        {
            // A value equal to the pending one is ignored, so repeats don't restart the delay.
            // Before any change the pending value is default(T) or Reset's second argument. A null
            // is ignored only when neither the current nor the pending value differs from it.
            if (val == null && _value == null && _newValue == null || val != null && val.Equals(_newValue))
                return;

            // The first value is published at once, with no delay.
            if (fFirstValueChange)
            {
                fFirstValueChange = false;
                _value = val;
                PropertyChanged(this, new PropertyChangedEventArgs("Value"));
                return;
            }

            // E.g. interval 500 with a value every 100 ms: Value changes only 500 ms after the
            // last one.
            _newValue = val;
            // ostensibly this logic may be talked about a bit in a blog. The idea is that each new value resets the timer. The delayed property's value will only
            // change when there has been a timeout where there was no new pending value. ie the property didn't change for {_interval} milliseconds. 
            _timer.Stop();
            _timer.Start();
        }
        /// <summary>
        /// Reset the data sink
        /// </summary>
        public void Reset(T initialValue, T initialNewValue)
        {
            _value = initialValue;
            _newValue = initialNewValue;
            // Re-arms the instant first value and cancels any pending tick; no PropertyChanged is
            // raised.
            fFirstValueChange = true;
            _timer.Stop();
        }
        /// <summary>
        /// The event to also raise to inform listeners that a moderated property has changed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
