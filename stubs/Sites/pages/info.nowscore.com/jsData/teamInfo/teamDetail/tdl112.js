var teamDetail = [112,'阿森纳','阿仙奴','Arsenal','team112.png','伦敦','-','-','酋长球场','酋長球場','Emirates Stadium','-',1886,'www.arsenal.com','Arsenal FC','Hornsey Road','-'];
var rearguard = [];
