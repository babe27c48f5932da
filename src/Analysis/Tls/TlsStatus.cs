namespace NetLens.Analysis.Tls;

/// <summary>How far decryption of a stream got.</summary>
public enum TlsStatus { NotTls, NoHandshake, Unsupported, NoKeys, Decrypted }
