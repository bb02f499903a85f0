var arrLeague = [3002,'NBA季前赛','NBA季前賽','NBA Preseason','NBA','#1D428A','/files/sclass/3001.png','NBA季前赛','24-25','',3];
