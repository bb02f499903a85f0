var arrLeague = [3001,'美国职业篮球联赛','美國職業籃球聯賽','National Basketball Association','NBA','#E31B23','/files/sclass/3001.png','NBA','24-25','',1];
