/*
 * Supplies the Swagger example for purchase requests, setting only amount to 100.
 */
using CommonClasses;
using Swashbuckle.AspNetCore.Filters;

namespace POSServer.Swagger
{
    public class ExamplePerformPurchaseDTO : IExamplesProvider<PerformPurchaseDTO>
    {
        public PerformPurchaseDTO GetExamples()
        {
            return new PerformPurchaseDTO
            {
                amount = 100,
            };
        }
    }
}
