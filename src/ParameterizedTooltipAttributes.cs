/*
 * Builds a tooltip string by putting the localized text of each parameter into the numbered
 * placeholders of TooltipText, and caches the result. GetTooltipString fills a shared builder and
 * list, and the cache then answers every later call.
 */
using System.Text;
using Carbon.Core;
using Carbon.Core.Collections;
using Carbon.Localization.Core;
using LitJson;

namespace Carbon.Attributes
{

    public class ParameterizedTooltipAttributes : IPostProcessed
    {
        #region Fields
        /// <summary>
        /// Static, so every instance uses the same builder and list; GetTooltipString empties both
        /// before each build.
        /// </summary>
        private static readonly StringBuilder sTooltipBuilder;
        private static readonly Collection<string> sReplaceParamText;
        /// <summary>
        /// Null until the first GetTooltipString call; after that it is returned as is, whatever
        /// localization service a later call passes.
        /// </summary>
        private string mGeneratedTooltip;

        private string mTooltipText;
        private TooltipParameter[] mParameters;
        #endregion

        #region Properties

        [PropertyMetadata(true, "", "", "")]
        public string TooltipText
        {
            get { return mTooltipText; }
            set { mTooltipText = value; }
        }

        [PropertyMetadata(true, "", "", "")]
        public TooltipParameter[] Parameters
        {
            get { return mParameters; }
            set { mParameters = value; }
        }

        #endregion

        #region IPostProcessed Implementation

        void IPostProcessed.OnLoad(IAttributeDatabase attributeDB)
        {
            attributeDB.AssertDone("ParameterizedTooltipAttributes");
        }

        #endregion

        public string GetTooltipString(LocalizationService localizationService)
        {
            if (mGeneratedTooltip == null)
            {
                sTooltipBuilder.Length = 0;
                sReplaceParamText.Clear();

                sTooltipBuilder.Append(mTooltipText);

                foreach (var parameter in mParameters)
                {
                    sReplaceParamText.Add(parameter.GetString(localizationService));
                }

                // Example: TooltipText "Heals {0} for {1}s" with parameter strings "10" and "5"
                // gives "Heals 10 for 5s". Replacement runs in index order over the whole builder,
                // so text put in for {0} that itself contains "{1}" is replaced in the next pass.
                for (var i = 0; i < sReplaceParamText.Count; i++)
                {
                    sTooltipBuilder.Replace(GetReplaceParamString(i), sReplaceParamText[i]);
                }
                mGeneratedTooltip = sTooltipBuilder.ToString();
            }
            return mGeneratedTooltip;
        }

        #region Private Helpers :(

        private static string GetReplaceParamString(int i)
        {
            return "{" + i + "}";
        }

        #endregion
    }
}
