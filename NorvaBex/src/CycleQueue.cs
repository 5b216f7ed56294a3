/// <summary>
/// A bounded circular queue: Enqueue writes at m_iEnd and Dequeue reads at m_iBeg, and both indexes
/// step forward through Add, which wraps from the last slot back to slot 0. One slot always stays
/// empty, so beg equal to end means empty and Add(end) equal to beg means full. For example, with
/// iMax 3 there are 4 slots, and the fourth Enqueue returns false. The constructor runs Init first
/// so that SetMaxCount finds no array and allocates one.
/// </summary>
internal class CycleQueue<T>
{
    private object m_EnqueueLocker;
    private int m_iMax;//over 1
    private T[] m_Data;
    private int m_iBeg;//before first
    private int m_iEnd;//last

    public CycleQueue(int iMax)
    {
        this.Init();
        this.SetMaxCount(iMax);
    }

    private void Init()
    {
        this.m_EnqueueLocker = new object();
        this.m_iMax = -1;
        this.m_Data = null;
        this.m_iBeg = -1;
        this.m_iEnd = -1;
    }

    public void SetMaxCount(int iMax)
    {
        // Capacity is iMax+1 slots. A larger value after construction moves the queued items, in
        // order, into a new array of that size.
        if (this.m_Data != null && this.m_Data.Length < iMax + 1)
        {
            T[] data = new T[iMax + 1];
            int iCount = 0;
            while (this.Count > 0)
            {
                data[iCount++] = this.Dequeue();
            }
            this.m_Data = data;
            this.m_iBeg = 0;
            this.m_iEnd = iCount;
        }
        // Assigned only after the drain above, because Count and Dequeue there must still wrap by
        // the old slot count.
        this.m_iMax = iMax + 1;
        if (this.m_Data == null)
        {
            this.m_Data = new T[iMax + 1];
            this.m_iBeg = 0;
            this.m_iEnd = 0;
        }
    }

    public bool Enqueue(T obj)
    {
        if (this.m_iBeg == this.Add(this.m_iEnd))
        {
            return false;//queue is full
        }
        this.m_Data[this.m_iEnd] = obj;
        this.m_iEnd = this.Add(this.m_iEnd);
        return true;
    }

    public T Dequeue()
    {
        // An empty queue gives default(T) instead of throwing.
        T ret = default(T);
        if (Count > 0)
        {
            ret = m_Data[m_iBeg];
            m_iBeg = this.Add(m_iBeg);
        }
        return ret;
    }

    public int Count
    {
        get
        {
            // Example with 4 slots, beg 3 and end 1: 1 minus 3 is -2, and adding 4 gives 2 items.
            int iCount = this.m_iEnd - this.m_iBeg;
            if (0 > iCount)
            {
                iCount += m_iMax;
            }
            return iCount;
        }
    }

    public void Clear()
    {
        this.m_iBeg = 0;
        this.m_iEnd = 0;
    }

    private int Add(int iIDX)
    {
        if (iIDX == this.m_iMax - 1)
        {
            return 0; //reset to begin
        }
        else
        {
            return iIDX += 1; //pos +1
        }
    }

    public bool ThreadSafeEnqueue(T obj)
    {
        // Only enqueuers are serialized here; Dequeue and Count take no lock.
        lock (m_EnqueueLocker)
        {
            return this.Enqueue(obj);
        }
    }
}

internal class CycleQueue : CycleQueue<object>
{
    public CycleQueue(int iMax) : base(iMax) { }
}
