/*
 * Implements a stack on an observable list, pushing and popping at its end while Index tracks the
 * top position, so CurrentItem returns the most recently pushed item.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace MediaController
{
    // Warning -- Class is not meant to be thread safe.  Synchronization mechanisms must be implemented by the calling code.
    public class CustomStack<T>
    {
        /// <summary>
        /// Starts at -1 for an empty stack; each Push adds one and each successful Pop subtracts
        /// one, keeping it at Count minus one.
        /// </summary>
        int index = -1;
        ObservableCollection<T> list = new ObservableCollection<T>();


        public ObservableCollection<T> List{ get { return list; } }

        public int Index { get { return index; } }

        public T this[int ix]
        {
            get
            {
                // Out-of-range positions, such as -1 or Count, return default(T) rather than
                // throwing.
                if (ix > -1 && ix < list.Count)
                {
                    return list[ix];
                }
                else
                {
                    return default(T);
                }
            }
        }

        public T CurrentItem
        {
            get
            {
                if (index != -1)
                {
                    return list[index];
                }
                else
                {
                    return default(T);
                }
            }
        }

        public void Push(T item)
        {
            list.Add(item);
            index++;
        }

        public void Pop()
        {
            // Pop on an empty stack does nothing, so Index never drops below -1.
            if (index > -1 && list.Count > 0)
            {
                list.RemoveAt(list.Count - 1);
                index--;
            }
        }
    }
}
