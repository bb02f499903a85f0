var teamDetail = [111,'曼联','曼聯','Manchester United','team111.png','曼彻斯特','-','-','老特拉福德','奧脫福','Old Trafford','-',1878,'www.manutd.com','Manchester United FC','Sir Matt Busby Way','-'];
var rearguard = [];
