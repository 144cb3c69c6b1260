namespace POSServer.ScalesServer.Protocols.Vagar
{
    /// <summary>
    /// Mettler Toledo Tiger E commands.
    /// </summary>
    internal enum Command
    {
        Tara,
        SetPrice,
        GetWeight,
    }
}
