namespace Hi.Milling.Apts;

/// <summary>Gives the seven APT cutter parameters as a <see cref="GeneralApt"/>.</summary>
public interface IGetGeneralApt
{
    GeneralApt GetGeneralApt();
}
