namespace POSServer.POSTerminals.SSI
{
    /// <summary>
    /// Terminal methods; the name is the "method" sent.
    /// </summary>
    internal enum Action
    {
        GetTerminalInfo,
        Purchase,
        Refund,
        Void,
        XReport,
        ZReport,
        GetLastReportReceipt,
        GetLastReport,
        GetResultByUid,
        GetStatus,
        GetLastResult,
        Preauthorization,
        VoidPreauth,
        CashBack,
        SalePreauth,
        Cash,
        Deposit,
        Balance,
        Echo,
    }
}
