namespace ComponentAnalysisEditor
{
    public class Compound
    {
        //　Compoundクラスのコンストラクタ
        public Compound(string name, int id)
        {
            this.Name = name;
            this.Id = id;

        }
        // 化合物名
        public string Name { get; private set; }

        // 化合物ID
        public int Id { get; private set; }

        // MS mode ("+" positive), when the reader knows it
        public string Mass_type { get; set; }
    }

    public class AreaData
    {
        internal AreaData CopyForAnalysis()
        {
            return (AreaData)MemberwiseClone();
        }

        public double TimeFrom { get; set; } // 開始時間
        public double TimeTo { get; set; } // 終了時間

        public double Integral { get; set; } // 面積

        public double RT { get; set; } // RT

        public double Maxvalue { get; set; } // 最大高さ

        public double RT_From { get; set; } // RT始め
        public double RT_To { get; set; } // RT終わり
        
        public double RT_From_y { get; set; } // RT始めのy値
        public double RT_To_y { get; set; } // RT終わりのy値

        public double Peak_Width { get; set; } // ピーク幅

        public double Baseline { get; set; } // ベースライン値

        public string Ja { get; set; } // JA値

        public string Area_value { get; set; } // 波形積分値

        public string Intensity_threshold { get; set; } // 検出強度値
    }
}
