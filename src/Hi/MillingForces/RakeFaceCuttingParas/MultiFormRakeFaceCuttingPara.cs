/*
 * Holds one rake-face cutting parameter set per flute form and exposes all of them as one flat
 * array of coefficients. Reg installs an XML generator that builds an instance through the XML
 * constructor, and MakeXmlSource writes the same element layout back out. A flat index i addresses
 * form i / 6 and coefficient i % 6, in the order Kse, Ksc, Ksn, Kpe, Kpc, Kpn, and
 * SetElementByIndex and GetElementByIndex share this mapping. GenUnitParas uses it to build one
 * fresh instance per index, with that coefficient set to 1 and every other coefficient set to 0.
 * GetLocalRakeFaceCuttingPara maps any flute index cyclically onto the forms.
 */
using Hi.Common.XmlUtils;
using Hi.MillingForces.Fittings;
using Hi.MillingForces.RakeFaceCuttingParas;
using System;
using System.Xml.Linq;
using System.Linq;
using System.Collections.Generic;
using Hi.Common;
using Hi.Geom;

namespace Hi.MillingForces.RakeFaceCuttingParas
{
    /// <summary>
    /// 多刀齿刀具输入
    /// </summary>
    public class MultiFormRakeFaceCuttingPara : IMakeXmlSource, ICuttingPara,
      IGetCuttingPara, INameNote
    {
        /// <summary>
        /// 局部刀齿加工参数
        /// </summary>
        private RakeFaceCuttingPara3d[] localRakeFaceCuttingParas;

        /// <summary>
        /// 注册XML读取器
        /// </summary>
        /// <param name="factory"></param>
        public static void Reg(XFactory factory = null)
        {
            // A null factory falls back to the default factory, so callers may call Reg() with no
            // argument.
            factory ??= XFactory.Default;
            factory.Generators.TryAdd(XName, (src, baseDirectory, _, _, _) =>
            {
                MultiFormRakeFaceCuttingPara cuttingPara =
                  new MultiFormRakeFaceCuttingPara(src, baseDirectory);
                // With exactly one form, the generator returns a copy of that single local
                // parameter, carrying the outer Name and Note. Reading such XML therefore yields a
                // RakeFaceCuttingPara3d rather than this class.
                if (cuttingPara.FluteFormNum == 1)
                {
                    RakeFaceCuttingPara3d cutPara =
                      cuttingPara.LocalRakeFaceCuttingParas[0].Duplicate() as RakeFaceCuttingPara3d;
                    cutPara.Name = cuttingPara.Name;
                    cutPara.Note = cuttingPara.Note;
                    return cutPara;
                }
                return cuttingPara;
            });
            // The local parameters' own reader is registered as well, since the XML constructor
            // parses their elements.
            RakeFaceCuttingPara3d.Reg(factory);
        }

        /// <summary>
        /// 刀齿加工参数
        /// 局部刀齿加工参数
        /// </summary>
        public RakeFaceCuttingPara3d[] LocalRakeFaceCuttingParas
        {
            get
            {
                return localRakeFaceCuttingParas;
            }
            set
            {
                localRakeFaceCuttingParas = value;
            }
        }

        /// <summary>
        /// 刀齿类型数、刀齿齿数
        /// </summary>
        public int FluteFormNum
        {
            // Reads the array length directly, so it throws if the array is null.
            get { return LocalRakeFaceCuttingParas.Length; }
        }
        /// <summary>
        /// 名字
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 注解
        /// </summary>
        public string Note { get; set; }

        /// <summary>
        /// 构造函数
        /// </summary>
        public MultiFormRakeFaceCuttingPara(int fluteFormNum)
        {
            // Each slot gets its own new object, so setting a coefficient on one form never
            // changes another. Zero gives an empty array, and a negative count makes
            // Enumerable.Range throw.
            this.LocalRakeFaceCuttingParas =
               Enumerable.Range(0, fluteFormNum).
              Select(_ => new RakeFaceCuttingPara3d(Vec3d.Zero, Vec3d.Zero, double.NaN)).
              ToArray();
        }

        /// <summary>
        /// XML名
        /// </summary>
        public static string XName
        {
            get { return "MultiFormRakeFaceCuttingPara".ToXmlNamespace(); }
        }
        /// <summary>
        /// 源文件
        /// </summary>
        public string XmlSourceFile { get; set; }

        /// <summary>
        /// 从XML源构建
        /// </summary>
        /// <param name="src"></param>
        /// <param name="baseDirectory"></param>
        public MultiFormRakeFaceCuttingPara(XElement src,
          string baseDirectory)
        {
            // src may be replaced by content loaded from a referenced file. That file path is kept
            // so MakeXmlSource can pass it back to SaveToFileRef.
            src = XmlUtil.LoadFromFileRef(src, baseDirectory, out string xmlSourceFile);
            this.XmlSourceFile = xmlSourceFile;

            // Name and Note are optional, and each stays null when its element is absent.
            if (src.Element("Note".ToXmlNamespace()) != null)
            {
                this.Note = src.Element("Note".ToXmlNamespace()).Value;
            }
            if (src.Element("Name".ToXmlNamespace()) != null)
            {
                this.Name = src.Element("Name".ToXmlNamespace()).Value;
            }

            // FluteFormNum is required: a missing element throws NullReferenceException, and
            // non-integer text makes int.Parse throw. The array is sized from this value before
            // any child is read.
            int fluteFormNum = int.Parse(src.Element("FluteFormNum".ToXmlNamespace()).Value);
            this.LocalRakeFaceCuttingParas = new RakeFaceCuttingPara3d[fluteFormNum];
            XElement eLocalRakeFaceCuttingParas = src.Element("LocalRakeFaceCuttingParas".ToXmlNamespace());
            if (eLocalRakeFaceCuttingParas != null)
            {
                int i = 0;
                // Children fill the slots in document order. More children than FluteFormNum throw
                // IndexOutOfRangeException, and fewer children leave the trailing slots null.
                foreach (XElement e in
                      eLocalRakeFaceCuttingParas.Elements("LocalRakeFaceCuttingPara".ToXmlNamespace()))
                {
                    this.LocalRakeFaceCuttingParas[i] = new RakeFaceCuttingPara3d(
                      e.Element(RakeFaceCuttingPara3d.XName), baseDirectory);
                    i++;
                }
            }
            else
            {
                // Without a list element, every slot gets a parameter built from zeros and NaN.
                for (int i = 0; i < this.FluteFormNum; i++)
                {
                    this.LocalRakeFaceCuttingParas[i] = new RakeFaceCuttingPara3d(0, 0, 0, 0, 0, 0, double.NaN);
                }
            }
        }

        /// <summary>
        /// 生成XML（非镜像数据）
        /// </summary>
        /// <param name="baseDirectory"></param>
        /// <param name="exhibitionOnly"></param>
        public XElement
          MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            XElement eLocalRakeFaceCuttingParas =
              new XElement("LocalRakeFaceCuttingParas".ToXmlNamespace());
            // Each local entry is preceded by an XML comment holding its form index.
            for (int i = 0; i < this.FluteFormNum; i++)
            {
                XElement eLocalRakeFaceCuttingPara = new XElement("LocalRakeFaceCuttingPara".ToXmlNamespace(),
                    this.LocalRakeFaceCuttingParas[i].MakeXmlSource(baseDirectory, null, exhibitionOnly));
                eLocalRakeFaceCuttingParas.Add(new XComment($"局部刀齿{i}")
                  , eLocalRakeFaceCuttingPara);
            }
            // The child element names match the ones the XML constructor reads, so output written
            // here can be read back.
            return new XElement(XName,
              new XElement("Name".ToXmlNamespace(), Name),
              new XElement("Note".ToXmlNamespace(), Note),
              new XElement("FluteFormNum".ToXmlNamespace(), this.FluteFormNum),
              eLocalRakeFaceCuttingParas).
              SaveToFileRef(baseDirectory,
              XmlSourceFile, exhibitionOnly);
        }

        /// <summary>
        /// 转换成模板元素
        /// </summary>
        public XElement ToTemplateXElement()
        {
            // The template records only the form count, with no coefficient values, Name or Note.
            return new XElement(XName,
                new XElement("FluteFormNum".ToXmlNamespace(), this.FluteFormNum));
        }

        /// <summary>
        /// 参数元素数
        /// </summary>
        public int ElementNum => this.LocalRakeFaceCuttingParas.Length *
          ElementInSingleNum;

        /// <summary>
        /// 单个元素数
        /// </summary>
        private int ElementInSingleNum => 6;

        /// <summary>
        /// 设置指定数据项的值
        /// </summary>
        /// <param name="elementIndex"></param>
        /// <param name="v"></param>
        public void SetElementByIndex(int elementIndex, double v)
        {
            RakeFaceCuttingPara3d localCuttingPara =
              this.LocalRakeFaceCuttingParas[elementIndex / ElementInSingleNum];
            // Example: index 13 gives form 13 / 6 = 2 and case 13 % 6 = 1, so Ksc of the third
            // form is set. A negative index such as -1 gives form 0 and remainder -1, which
            // matches no case, so nothing is set.
            switch (elementIndex % ElementInSingleNum)
            {
                case 0:
                    localCuttingPara.Kse = v;
                    break;
                case 1:
                    localCuttingPara.Ksc = v;
                    break;
                case 2:
                    localCuttingPara.Ksn = v;
                    break;
                case 3:
                    localCuttingPara.Kpe = v;
                    break;
                case 4:
                    localCuttingPara.Kpc = v;
                    break;
                case 5:
                    localCuttingPara.Kpn = v;
                    break;
            }
        }

        /// <summary>
        /// 获取指定项元素值
        /// </summary>
        /// <param name="elementIndex"></param>
        public double GetElementByIndex(int elementIndex)
        {
            RakeFaceCuttingPara3d localCuttingPara =
              this.LocalRakeFaceCuttingParas[elementIndex / ElementInSingleNum];
            // The discard arm is reached only for negative indices, whose remainder is negative,
            // and it yields NaN.
            double value = (elementIndex % ElementInSingleNum) switch
            {
                0 => localCuttingPara.Kse,
                1 => localCuttingPara.Ksc,
                2 => localCuttingPara.Ksn,
                3 => localCuttingPara.Kpe,
                4 => localCuttingPara.Kpc,
                5 => localCuttingPara.Kpn,
                _ => double.NaN,
            };
            return value;
        }

        /// <summary>
        /// 基于刀齿索引
        /// 获取局部刀齿加工参数
        /// </summary>
        /// <param name="fluteIndex"></param>
        /// <returns></returns>
        public RakeFaceCuttingPara3d GetLocalRakeFaceCuttingPara(int fluteIndex)
        {
            // Example: with 2 forms, flute 5 uses form 5 % 2 = 1. Zero forms throw
            // DivideByZeroException, and a negative flute index gives a negative remainder that
            // fails the array access.
            int fluteFormIndex = fluteIndex % FluteFormNum;
            return LocalRakeFaceCuttingParas[fluteFormIndex];
        }

        /// <summary>
        /// 生成单位的切削参数
        /// </summary>
        /// <returns></returns>
        public List<ICuttingPara> GenUnitParas()
        {
            MultiFormRakeFaceCuttingPara para = this;
            // The list holds one unit parameter per flat index, in index order.
            var list = new List<ICuttingPara>(para.ElementNum);
            for (int i = 0; i < para.ElementNum; i++)
            {
                list.Add(GenParaAt(para.FluteFormNum, i));
            }
            return list;
        }
        private static MultiFormRakeFaceCuttingPara
          GenParaAt(int fluteFormNum, int selectElementIndex)
        {
            // A fresh instance is built for each index, so the returned unit parameters share no
            // objects.
            MultiFormRakeFaceCuttingPara para =
              new MultiFormRakeFaceCuttingPara(fluteFormNum);
            for (int i = 0; i < para.ElementNum; i++)
            {
                // Every coefficient is written explicitly, so values left by the constructor never
                // survive.
                para.SetElementByIndex(i,
                  i == selectElementIndex ? 1 : 0);
            }
            return para;
        }

        /// <summary>
        /// 复制模板
        /// </summary>
        /// <returns></returns>
        public ICuttingPara CloneTemplate()
        {
            // Only the form count is carried over; the coefficients, Name, Note and XmlSourceFile
            // are not copied.
            return new MultiFormRakeFaceCuttingPara(FluteFormNum);
        }
        /// <summary>
        /// 获取切削参数
        /// </summary>
        public ICuttingPara GetCuttingPara()
        {
            // Returns this same instance, not a copy, so changes through the result affect this
            // object.
            return this;
        }

        public override string ToString()
        {
            // Mirrors MakeXmlSource but places each form's CsvText in its element. It omits Name
            // and Note and never saves to a file.
            XElement eLocalRakeFaceCuttingParas =
              new XElement("LocalRakeFaceCuttingParas".ToXmlNamespace());
            for (int i = 0; i < this.FluteFormNum; i++)
            {
                XElement eLocalRakeFaceCuttingPara = new XElement("LocalRakeFaceCuttingPara".ToXmlNamespace(),
                    this.LocalRakeFaceCuttingParas[i].CsvText);
                eLocalRakeFaceCuttingParas.Add(new XComment($"局部刀齿{i}")
                  , eLocalRakeFaceCuttingPara);
            }

            var Color = new XElement(XName,
                new XElement("FluteFormNum".ToXmlNamespace(), this.FluteFormNum),
                eLocalRakeFaceCuttingParas);
            return Color.ToString();
        }
    }
}
