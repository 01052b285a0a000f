/*
 * Names the custom configuration kinds from None (0, the default) to AzureStatus (8) with no gaps.
 */
namespace Knock.Enums.Monitor
{
    public enum CustomConfigType
    {
        None=0,
        State=1,
        SevOnly=2,
        CompareNum=3,
        CompareText=4,
        HttpStatus=5,
        MBean=6,
        SqlResult=7,
        AzureStatus = 8
    }
}
