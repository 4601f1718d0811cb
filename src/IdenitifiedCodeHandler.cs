/*
 * Decides which scanned identifier codes this plugin claims, and accepts them on order items. The
 * support checks classify a code with MarkHelper.CheckMark and claim it for any result other than
 * MarkType.None. Verification only logs the code as JSON and then allows it. The product-item and
 * modifier-item overloads behave the same way, and neither uses the order or item arguments.
 */
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;
using Newtonsoft.Json;

namespace Resto.Front.Api.TitanPosPlugin
{
    class IdenitifiedCodeHandler : IIdentifierCodeHandler
    {
        public string SourceKey => "TitanPos";

        public string Description => "";


        /// <summary>
        /// Logs the code and its classification before returning, so rejected codes also leave a
        /// trace in the log.
        /// </summary>
        public bool IsIdentifierCodeSupported(IOrder order, IOrderProductItem orderItem, string code, out IdentifierCodeHandlerFlags flags)
        {
            PluginContext.Log.Info($"IsIdentifierCodeSupported {code}");
            var result = MarkHelper.CheckMark(code);
            PluginContext.Log.Info($"Result: {result}");
            // A claimed code is flagged CanChangeCertificateKeys and an unclaimed one gets None;
            // the return value uses the same test.
            flags = result != MarkType.None ? IdentifierCodeHandlerFlags.CanChangeCertificateKeys : IdentifierCodeHandlerFlags.None;

            return result != MarkType.None;
        }

        public bool IsIdentifierCodeSupported(IOrder order, IOrderModifierItem modifierItem, IOrderProductItem parentOrderItem,
            string code, out IdentifierCodeHandlerFlags flags)
        {
            PluginContext.Log.Info($"IsIdentifierCodeSupported {code}");
            var result = MarkHelper.CheckMark(code);
            PluginContext.Log.Info($"Result: {result}");
            flags = result != MarkType.None
                ? IdentifierCodeHandlerFlags.CanChangeCertificateKeys
                : IdentifierCodeHandlerFlags.None;
            return result != MarkType.None;
        }

        public CodeVerificationResult VerifyIdentifierCode(IOrder order, IOrderProductItem orderItem, OrderItemIdentifierCode code)
        {
            // Ignoring reference loops keeps serialization from throwing if the code object refers
            // back to itself.
            PluginContext.Log.Info("VerifyIdentifierCode\r\n" +
                                   JsonConvert.SerializeObject(code,
                                       new JsonSerializerSettings {ReferenceLoopHandling = ReferenceLoopHandling.Ignore}));
            // No check is made here, so every code that reaches verification is allowed.
            return new CodeVerificationResult() {IsAllowed = true};
        }

        public CodeVerificationResult VerifyIdentifierCode(IOrder order, IOrderModifierItem modifierItem, IOrderProductItem parentOrderItem, OrderItemIdentifierCode code)
        {
            PluginContext.Log.Info("VerifyIdentifierCode\r\n" +
                                   JsonConvert.SerializeObject(code,
                                       new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));
            return new CodeVerificationResult() { IsAllowed = true };
        }
    }
}
