namespace PdbUserManagement
{
    /// <summary>
    /// Stored as its integer value (new accounts default to 1), so these values must not be
    /// renumbered.
    /// </summary>
    public enum PDB_PRIVILEGE_LEVEL
    {
        VIEWER,
        TECHNICIAN,
        MANAGER,
        ADMIN,
    };
}
