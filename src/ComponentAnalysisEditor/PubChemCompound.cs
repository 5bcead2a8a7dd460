/*
 * Holds PubChem compound records and the outcome of one search, and turns that outcome into a
 * short Japanese message. The message is a not-found prompt when no compound came back, or a
 * prompt to pick a CID when the result is ambiguous. Otherwise it is a sentence naming the single
 * compound, adding formula and weight only when they are non-empty, and it always ends with a note
 * that this is not a peak identification.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;

namespace ComponentAnalysisEditor
{
    internal sealed class PubChemCompound
    {
        public long Cid { get; set; }
        public string Name { get; set; }
        public string Formula { get; set; }
        public string MolecularWeight { get; set; }
        public string ExactMass { get; set; }
        public string IupacName { get; set; }
        public string InchiKey { get; set; }
        public string Smiles { get; set; }
        public string Description { get; set; }
        public string DescriptionSource { get; set; }
        /// <summary>
        /// Derived from Cid on every read, so it follows later changes to Cid; e.g. Cid 2244 yields
        /// a URL ending in /compound/2244.
        /// </summary>
        public string SourceUrl { get { return "https://pubchem.ncbi.nlm.nih.gov/compound/" + Cid.ToString(CultureInfo.InvariantCulture); } }
    }

    internal sealed class PubChemSearchResult
    {
        internal string Query;
        internal List<PubChemCompound> Compounds=new List<PubChemCompound>();
        internal bool HasMore;
        internal string Note;
        /// <summary>
        /// A lone compound still counts as ambiguous when HasMore is set, so callers treat it as a
        /// candidate list rather than a definite match.
        /// </summary>
        internal bool IsAmbiguous { get { return HasMore || Compounds.Count > 1; } }

        internal string SpokenSummary()
        {
            if(Compounds.Count==0)return "PubChemに一致する化合物が見つかりませんでした。英語の化合物名またはCIDで指定してください。";
            if(IsAmbiguous)return "PubChemに複数の候補があります。候補を画面に表示しました。化合物を特定するため、表示されたCIDを指定してください。";
            var c=Compounds[0];
            return "PubChemの「"+c.Name+"」、CID "+c.Cid.ToString(CultureInfo.InvariantCulture)+"の詳細を表示しました。"
                +(string.IsNullOrEmpty(c.Formula)?"":"分子式は "+c.Formula+"。")
                +(string.IsNullOrEmpty(c.MolecularWeight)?"":"分子量は "+c.MolecularWeight+" グラム毎モルです。")
                +"測定ピークの同定結果ではありません。";
        }
    }
}
