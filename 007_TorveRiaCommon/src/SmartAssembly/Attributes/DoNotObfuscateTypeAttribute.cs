namespace SmartAssembly.Attributes
{
       /// <summary>
       /// Prevents SmartAssembly from obfuscating a specific type.
       /// </summary>
       [System.AttributeUsage(
       System.AttributeTargets.All,
       Inherited = false)]
       public sealed class DoNotObfuscateTypeAttribute : System.Attribute
       {
              /// <summary>
              /// Initializes a new instance of the <see cref="DoNotObfuscateTypeAttribute"/> class.
              /// </summary>
              public DoNotObfuscateTypeAttribute()
              {
              }
       }
}
