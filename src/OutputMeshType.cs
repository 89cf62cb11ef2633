namespace LANNOLOR.FloodMapping.Engine
{
    /// <summary>
    /// The Output_Mesh values of the input file that choose the output's discretization.
    /// </summary>
    public enum OutputMeshType : int
    {
        UseRelevantDiscretization = 1,
        UseBathymetryDiscretization = 2,
    }
}
