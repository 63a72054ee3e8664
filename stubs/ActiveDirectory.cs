// Part of the stand-in Windows domain (see README): the domain and domain controller lookup of
// System.DirectoryServices.ActiveDirectory, answered from the stand-in domain's data.
namespace System.DirectoryServices.ActiveDirectory
{
    public enum LocatorOptions
    {
        ForceRediscovery = 1,
    }

    public class Domain : IDisposable
    {
        private readonly string controller;

        private Domain(string controller)
        {
            this.controller = controller;
        }

        /// <summary>
        /// Throws in no domain, as on a machine that was never joined to one.
        /// </summary>
        public static Domain GetComputerDomain()
        {
            StandInDomain domain = StandInDomain.Current;
            if (domain == null)
                throw new InvalidOperationException("This computer is not joined to a domain.");
            return new Domain(domain.DomainController);
        }

        public DomainController FindDomainController(LocatorOptions flag)
        {
            return new DomainController(controller);
        }

        public void Dispose()
        {
        }
    }

    public class DomainController : IDisposable
    {
        internal DomainController(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public void Dispose()
        {
        }
    }
}
