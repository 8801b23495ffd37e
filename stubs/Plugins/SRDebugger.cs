// Stand-in for SRDebugger: the delegate type of SROptions.PropertyChanged.
public delegate void SROptionsPropertyChanged(object sender, string propertyName);
