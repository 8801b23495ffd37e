// Stand-in for the Playnomics SDK: its thread-safe queue, handed on to System.Collections.Concurrent.
public class PlaynomicsPlugin
{
    public class ConcurrentQueue<T>
    {
        readonly System.Collections.Concurrent.ConcurrentQueue<T> queue = new System.Collections.Concurrent.ConcurrentQueue<T>();

        public int Count
        {
            get { return queue.Count; }
        }

        public void Enqueue(T item)
        {
            queue.Enqueue(item);
        }

        public T Dequeue()
        {
            T item;
            return queue.TryDequeue(out item) ? item : default(T);
        }
    }
}
