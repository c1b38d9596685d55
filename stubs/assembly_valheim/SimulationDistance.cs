// Stand-in for Valheim's SimulationDistance: how many sectors around a peer are active, and how many more are kept distant.
public struct SimulationDistance
{
    public int m_activeArea;
    public int m_distantArea;

    public SimulationDistance(int activeArea, int distantArea)
    {
        m_activeArea = activeArea;
        m_distantArea = distantArea;
    }

    public int TotalSimulationDistance
    {
        get { return m_activeArea + m_distantArea; }
    }
}
