/*
 * Skip act with no data. ToString joins the Unknown and OpSkip labels.
 */
using App.Motion;

namespace DrameLio.Acts;

public class ActUnknownSkip : IActSkip {

    public ActUnknownSkip() {

    }

    public override string ToString() {
        return $"{SR.Unknown}{SR.OpSkip}";
    }

}
