/*
 * Builds a chain of LineChain handlers once per factory and classifies each line by handing it to
 * the head of that chain. Create returns whatever ILineData the chain yields, and
 * ContentsTransformer also calls it with null to get a neighbour for the start and end of the
 * text.
 */
namespace RinGOch.WikiEngine.LineData.Chains
{
    /// <summary>
    /// lineから対応するILineDataの実装を鎖状に生成し、
    /// 一番後ろのemptyに変換させるFactory。
    /// </summary>
    public class LineDataFactory
    {
        //責務連鎖の一番先頭のHandler。
        private LineChain chain;


        public LineDataFactory()
        {
            SetChain();
        }

        /// <summary>
        /// 鎖の順番を設定する。
        /// 先に見るものをより先に。EmptyLineChainは末尾に。
        /// </summary>
        private void SetChain()
        {
            // EmptyLineChain is the head, so every CreateFrom call starts there. Each following
            // handler is linked through SetNext on the value the previous SetNext call returned.
            chain = new EmptyLineChain();
            //一番後ろ以外は順番を気にしなくていい。変化が有るものを先に見る。
            LineChain tmp = chain.SetNext(new HorizonLineChain());
            tmp = tmp.SetNext(new HeadingLineChain());
            tmp = tmp.SetNext(new UnorderedListLineChain());//ul,olを順番にしないと誤判別される
            tmp = tmp.SetNext(new OrderedListLineChain());
            tmp = tmp.SetNext(new BlockquoteLineChain());
            tmp = tmp.SetNext(new DifinitionListLineChain());
            tmp = tmp.SetNext(new TableLineChain());
            tmp = tmp.SetNext(new PreformatLineChain());
            tmp = tmp.SetNext(new ArrangedLineChain());
        }

        /// <summary>
        /// 与えられたlineに対応するILineDataの実装クラスを鎖状に捜して生成させる。
        /// </summary>
        public ILineData Create(string line)
        {
            // Each call walks the chain from the head again, and a null line is passed along like
            // any other.
            return chain.CreateFrom(line);
        }
    }
}
