var teamDetail = [113,'利物浦','利物浦','Liverpool','team113.png','利物浦','-','-','安菲尔德','晏菲路','Anfield','-',1892,'www.liverpoolfc.com','Liverpool FC','Anfield Road','-'];
var rearguard = [];
