namespace CommonClasses.SQL.Models
{
    /// <summary>
    /// Card entry modes kept in ResponseDTO.entry_mode.
    /// </summary>
    public enum EntryMode2
    {
        chip = 5,
        credential_on_file = 10,
        chip_no_sig = 15,
    }
}
